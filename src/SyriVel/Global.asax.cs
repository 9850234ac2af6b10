/*
 * Runs once when the web application starts. It sets the application identity values on TApp and
 * initializes TWebUtil's database settings. It then loads the lookup tables and fills Program's
 * branch name, address and phone number from those tables before registering the Web API
 * configuration. Lookup.Initialize must finish before GetTableRowX reads any rows.
 */
using ExcelDataReader;
using System;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Routing;
using TLibs;
using TWebApi;

namespace SyriVel
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            TApp.Name = "Cydabex";
            TApp.Title = "FENVIVIA Asset Inventory Management System";
            TApp.Version = "1.0.0";
            TApp.UpgradeVersion = "1.0.0";

            TWebUtil.Initialize("WEBSITE_Db_General", "WEBSITE_Db_User", "", "");
            Program.BranchId = TConvert.ToByte(TWebUtil.AppSettings("PublicSettings", "BranchId"));
            // RunSync blocks until the async load completes, because Application_Start is
            // synchronous and the row reads just below need the loaded tables.
            AsyncHelper.RunSync(() => Lookup.Initialize(Program.BranchId, TWebUtil.AppSettings("CacheLocation", "")));

            TLookup.TableRow setupRow = TLookup.GetTableRowX(Lookup.Table_Setup, 1);
            // BranchId 0 takes the company details from setup row 1, whose name and address are
            // decrypted first; any other id reads that branch's row as stored.
            if (Program.BranchId == 0)
            {
                Program.BranchName = TSecurity.Decrypt256Ex(setupRow.GetString(Lookup.Field_Company).TrimEnd());
                Program.BranchAddress = TSecurity.Decrypt256Ex(setupRow.GetString(Lookup.Field_Address).TrimEnd());
                Program.BranchTelNo = setupRow.GetString(Lookup.Field_TelNo).TrimEnd();
            }
            else
            {
                TLookup.TableRow branchRow = TLookup.GetTableRowX(Lookup.Table_Branch, Program.BranchId);
                Program.BranchName = branchRow.GetString(Lookup.Field_Name).TrimEnd();
                Program.BranchAddress = branchRow.GetString(Lookup.Field_Address).TrimEnd();
                Program.BranchTelNo = branchRow.GetString(Lookup.Field_TelNo).TrimEnd();
            }

            GlobalConfiguration.Configure(WebApiConfig.Register);

        }
    }
}
