/*
 * Holds the SyriVel settings and callbacks used with the TWebApi helpers: branch details kept in
 * static fields, card table-name arrays, callbacks run after saves and uploads, user login and
 * user-activity logging. The callback and table arrays are picked by a small integer index, and
 * slot 0 is null or empty. Login finds the user's tables, checks the password hash and returns a
 * 16-field tuple. Uploads either go through TFile or read an Excel sheet row by row into the
 * product table. Dynamic table names are wrapped in backticks by QuoteName, and values are always
 * sent as MySqlParameters.
 */
using ExcelDataReader;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Http;
using System.Collections.Specialized;
using TLibs;

namespace SyriVel {

//*********************************************************************************************
public class Program {
    /// <summary>
    /// Branch details live in static fields, so one value is shared by every request in the
    /// process; a setter changes what all later readers see.
    /// </summary>
    static byte branchId = 0;
    public static byte BranchId { get { return branchId; } set { branchId = value; } }

    static string branchName = string.Empty;
    public static string BranchName { get { return branchName; } set { branchName = value; } }

    static string branchAddress = string.Empty;
    public static string BranchAddress { get { return branchAddress; } set { branchAddress = value; } }

    static string branchTelNo = string.Empty;
    public static string BranchTelNo { get { return branchTelNo; } set { branchTelNo = value; } }

    /// <summary>
    /// The starting value comes from the gx.axa lookup rather than being empty like the other
    /// branch fields.
    /// </summary>
    static string branchField = gx.axa(5019);
    public static string BranchField { get { return branchField; } set { branchField = value; } }

    /// <summary>
    /// A new empty array is built on each call, so callers can never see extra branch values here.
    /// </summary>
    public static string[] BranchOthers() {
        return new string[] { };
    }

    /// <summary>
    /// Holds a single null slot, so index 0 has no delete hook to invoke.
    /// </summary>
    public static readonly Action<TConnection, uint>[] BeforeDelete = new Action<TConnection, uint>[] { null };

    /// <summary>
    /// The four card arrays each have 11 entries, and the same index across them describes one card
    /// kind; index 0 is empty in each array. CardTypes is the only one that is not readonly.
    /// </summary>
    public static readonly string[] CardIdTables = new string[] { string.Empty, gx.axa(4992), gx.axa(4992), gx.axa(4992), gx.axa(4992), gx.axa(4992), gx.axa(4992), gx.axa(4992), gx.axa(4992), gx.axa(4992),
                                                                  gx.axa(4996) };
    public static readonly string[] CardSubTables = new string[] { string.Empty, gx.axa(5004), gx.axa(5044), gx.axa(5044), gx.axa(5044), gx.axa(5044), gx.axa(5050),
                                                                   gx.axa(5050), gx.axa(5050), gx.axa(5050), gx.axa(4996) };
    public static readonly string[] CardImageTables = new string[] { string.Empty, gx.axa(5054), gx.axa(5033), gx.axa(5033), gx.axa(5033), gx.axa(5033), gx.axa(5074),
                                                                     gx.axa(5074), gx.axa(5074), gx.axa(5074), gx.axa(5085) };
    public static string[] CardTypes = new string[] { string.Empty, gx.axa(5064), gx.axa(5104), gx.axa(5090), gx.axa(5101), gx.axa(4882), gx.axa(4893), gx.axa(4870), gx.axa(4913),
                                                      gx.axa(4920), gx.axa(4901) };

    /// <summary>
    /// Slot 1 clears a child table for the saved record, and slot 2 rebuilds the stock movement
    /// rows for a transaction.
    /// </summary>
    public static readonly Action<TConnection, TWebApi.RequestParam[], short, TWebApi.SqlTranType, uint>[] ExecAfter = {
        null,
        ( TConnection conn, TWebApi.RequestParam[] data, short formType, TWebApi.SqlTranType tranType, uint id ) => {
            // On delete the parameter at formType is used, otherwise the one just before it. For
            // example, with formType 3 an update reads data[2] while a delete reads data[3].
            int at = tranType == TWebApi.SqlTranType.Delete ? formType : formType - 1;
            string name = data[at].Name;
            // The parameter's Name becomes the table name and is backtick-quoted; its Value is
            // converted by the type-specific ParamValue converter and matched against pcode.
            conn.ExecNonQuery( $"delete from {QuoteName( name )} where pcode=?pcode", new MySqlParameter[] { TConnection.Parameter( "pcode", MySqlDbType.UInt32, TWebApi.TWebUtil.ParamValue[ data[ at ].Type ]( data[ at ].Value ) ) } );
        },
        ( TConnection conn, TWebApi.RequestParam[] data, short formType, TWebApi.SqlTranType tranType, uint id ) => {
            // The last parameter carries a comma list in the order tranId, form type, store, date,
            // location, for example "15,3,2,N,0"; fewer than five parts or non-numeric parts make
            // the Parse calls throw.
            int at = data.Length - 1;
            string name = data[ at ].Name;
            string detName = name + "Det";
            string[] s = data[ at ].Value.Split(',');
            uint tranId = uint.Parse( s[0] );
            TranType formUsed = (TranType)byte.Parse( s[1] );
            byte store = byte.Parse( s[2] );
            int date = int.Parse( s[3] );
            byte location = byte.Parse( s[4] );
            string kdat = formUsed == TranType.StockIn || formUsed == TranType.StockAdj ? string.Empty : "kdat=?kdat,";       // STIN & SADJ is a single transaction
            MySqlParameter[] tranPars = new MySqlParameter[] { TConnection.Parameter("tranid", MySqlDbType.UInt32, tranId),
                                                           TConnection.Parameter("tran", MySqlDbType.UByte, (byte)formUsed) };

            MySqlParameter kdatPar = TConnection.Parameter( "kdat", MySqlDbType.Int32, date );

            // Old stock and movement rows for this transaction are deleted first, so a re-save
            // replaces them instead of adding duplicates.
            conn.ExecNonQuery( "delete from prstk where trantype=?tran and tranid=?tranid", tranPars );
            conn.ExecNonQuery( "delete from prmovf where trantype=?tran and tranid=?tranid", tranPars );

            // When location is non-zero, only the deletes above run and no movement row is written
            // back.
            if ( location == 0 ) {       // location-less
                conn.ExecNonQuery( "insert into prmovf (trantype,tranid,store,kdat) values (?tran,?tranid,?store,?kdat)", new MySqlParameter[] { tranPars[0], tranPars[1], TConnection.Parameter("store", MySqlDbType.UByte, store), kdatPar } );
                // The detail table is the header table name plus "Det". qty is the sum of kqty
                // over the transaction's detail rows, and amount is read from the header row whose
                // pcode equals tranId. When kdat is left out of the SET list, the date stays as
                // the insert above stored it.
                conn.ExecNonQuery( $"update prmovf set {kdat}qty=(select sum(kqty) from {QuoteName( detName )} where trantype=?tran and tranid=?tranid),amount=(select amount from {QuoteName( name )} where pcode=?tranid) where trantype=?tran and tranid=?tranid", new MySqlParameter[] { tranPars[0], tranPars[1], kdatPar } );
            }
        }
    };

    /// <summary>
    /// Each entry takes the connection, the saved file path and the request form values, and
    /// returns the string sent back to the client.
    /// </summary>
    public static Func<TConnection, string, NameValueCollection, string>[] ExecAfterUpload = { null,
       ( TConnection conn, string filePath, NameValueCollection pars ) => {     // Product image
            return TFile.UploadFile( conn, filePath, pars ).ImageId.ToString();
        },
        ( TConnection conn, string filePath, NameValueCollection pars ) => {     // Company logo
            TFile.UploadFileRec rec = TFile.UploadFile( conn, filePath, pars );
            // The logo size is written to every row of users.setup, because there is no WHERE
            // clause. The cached setup row 1 is then dropped so the next lookup reloads the new
            // size.
            conn.ExecNonQuery( "update users.setup set iwidth=?width,iheight=?height", new MySqlParameter[] { TConnection.Parameter( "width", MySqlDbType.UInt16, rec.Width ), TConnection.Parameter( "height", MySqlDbType.UInt16, rec.Height ) } );
            TWebApi.TLookup.DeleteRow( Lookup.Table_Setup, 1 );
            return rec.ImageId.ToString();
        },
        ( TConnection conn, string filePath, NameValueCollection pars ) => {
            // Slot 3 only reads the sheet's header row. An empty result throws, with the requested
            // table name added to the message.
            string table = TWebApi.TWebUtil.UploadPar(pars, "Tab");
            string header = TExcel.GetHeaders(filePath);
            if (header.Length == 0) {
                throw new Exception(gx.axa(4440) + table);
            }
            return header;
        },
        ( TConnection conn, string filePath, NameValueCollection pars ) => {
            return UploadList( conn, filePath, pars );
        }

    };

    /// <summary>
    /// Always reports Unhandled and changes nothing.
    /// </summary>
    public static TLibs.ChangePasswordRec ChangePassword(SyriVel.Controllers.TableController.RequestChangePassword data) {
        return new ChangePasswordRec() { Result = ChangePasswordResult.Unhandled };
    }

    /// <summary>
    /// Only Admin and User have login tables, and both share the users and user-photo tables. Any
    /// other type sets both outputs to Table_None and returns false.
    /// </summary>
    public static bool LoginTables(UserType userType, out TWebApi.TableIndex tableIndex, out TWebApi.TableIndex tablePhoto) {
        switch (userType) {
            case UserType.Admin:
            case UserType.User:
                    tableIndex = Lookup.Table_Users;
                    tablePhoto = Lookup.Table_DbFilesUsersPhoto;
                    break;
            default:
                    tableIndex = Lookup.Table_None;
                    tablePhoto = Lookup.Table_None;
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Each failure (unknown user type, unknown code, office-only admin, wrong password) returns
    /// the same OkNull response, so the caller cannot tell which check failed.
    /// </summary>
    public static System.Web.Http.IHttpActionResult Login(RequestLoginData data) {
        UserType userType = (UserType)data.UserType;

        TWebApi.TableIndex table;
        TWebApi.TableIndex tablePhoto;
        if ( !LoginTables( userType, out table, out tablePhoto ) ) {
            return TWebApi.TWebUtil.OkNull();
        }

        // An id of 0 means no user has the given code.
        uint id = TWebApi.TLookup.GetCodeId(table, data.Cc);
        if (id == 0) {
            return TWebApi.TWebUtil.OkNull();
        }

        TWebApi.TLookup.TableRow rec = null;
        rec = TWebApi.TLookup.GetTableRowX( table,  id );
        string pass = rec.GetString( Lookup.Field_Passwordh );
        // The user's photo id picks the row in the photo table, and that row's file name is
        // returned with the login data.
        uint imageId = uint.Parse( rec.GetNumericString( Lookup.Field_Photo ) );
        string filePath = TWebApi.TLookup.GetTableRowX(tablePhoto, imageId).GetString( Lookup.Field_FileName );
        byte officeOnly = TConvert.FastByte( rec.GetNumericString( Lookup.Field_OfficeOnly ) );
        if ( userType == UserType.Admin && officeOnly == 1 ) {
            return TWebApi.TWebUtil.OkNull();
        }

        // The submitted password is hashed with Hash256 and compared as a string with the stored
        // hash.
        if ( TSecurity.Hash256( data.Pp ) != pass ) {
            return TWebApi.TWebUtil.OkNull();
        }

        TWebApi.TLookup.TableRow setup = TWebApi.TLookup.GetTableRowX( Lookup.Table_Setup, 1 );
        // cardPins is the first five decimal places of id × 1.90817263544536271809. For id 1 this
        // is 1.90817…, whose fractional part times 100000 truncates to 90817; for id 2 it is
        // 3.81634…, giving 81634.
        decimal codeRand = id * 1.90817263544536271809m;
        string cardPins = Math.Truncate((codeRand - Math.Truncate(codeRand)) * new decimal(100000)).ToString();
        int date = TConvert.ToDateMin( DateTime.Now );

        // Each requested setting name is swapped for its configured value and the values are
        // joined by commas, so "a,b" becomes "valueA,valueB". An empty AppSettings string skips
        // the loop and yields an empty string.
        string[] appSettings = data.AppSettings.Split( ',' );
        string appSettingStr = string.Empty;
        if ( data.AppSettings.Length > 0 ) {
            for ( int i = 0; i < appSettings.Length; i++ ) {
                appSettingStr += "," + TWebApi.TWebUtil.AppSettings( appSettings[ i ], string.Empty );
            }
        }
        appSettingStr = appSettingStr.Length == 0 ? string.Empty : appSettingStr.Substring( 1 );

        switch (userType) {
            case UserType.Admin:
            case UserType.User:
                // The user's level number selects the row holding the menu and privilege strings.
                TWebApi.TLookup.TableRow level = TWebApi.TLookup.GetTableRowX( Lookup.Table_UserLevel, byte.Parse( rec.GetString( Lookup.Field_Level ) ) );
                string menu = level.GetString( Lookup.Field_Menu );
                string priv = level.GetString( Lookup.Field_Priv );
                // Tuple order: id, code, name, cardPins, login date, app settings, photo id, photo
                // path, menu, privileges, then the master flag, the govt flag from setup, and the
                // dept, branch, office and location of the user.
                return TWebApi.TWebUtil.OkJson( new Tuple16<uint, string, string, string, int, string, uint, string, string, string, byte, byte, byte, byte, byte, byte>( id, data.Cc, rec.GetString( Lookup.Field_Name ), cardPins, date, appSettingStr, imageId, filePath, menu, priv, TConvert.FastByte( rec.GetNumericString( Lookup.Field_Master ) ), TConvert.FastByte( setup.GetNumericString( Lookup.Field_Govt ) ), TConvert.FastByte( rec.GetNumericString( Lookup.Field_Dept ) ), TConvert.FastByte( rec.GetNumericString( Lookup.Field_Branch ) ), TConvert.FastByte( rec.GetNumericString( Lookup.Field_Office ) ), TConvert.FastByte( rec.GetNumericString( Lookup.Field_Location ) ) ) );
            default:
                return TWebApi.TWebUtil.OkNull();
        }
    }
        

    /// <summary>
    /// A form value of 0 writes no activity row. Otherwise one row goes into general.useract,
    /// stamped with the current time in TConvert.ToDateMin form.
    /// </summary>
    public static void UserAct(TConnection conn, uint userId, byte userType, byte form, byte type, uint sub, string info) {
        if (form == 0) return;
        
        conn.ExecNonQuery( "INSERT INTO general.useract (userid,usertype,form,type,sub,info,DateTimeE) VALUES (?userid,?usertype,?form,?type,?sub,?info,?DateTimeE)",
                                               new MySqlParameter[] { TConnection.Parameter( "userid", MySqlDbType.UInt32, userId ) ,
                                                                      TConnection.Parameter( "usertype", MySqlDbType.UByte, userType ) ,
                                                                      TConnection.Parameter( "form", MySqlDbType.UByte, form ) ,
                                                                      TConnection.Parameter( "type", MySqlDbType.UByte, type ) ,
                                                                      TConnection.Parameter( "sub", MySqlDbType.UInt32, sub ) ,
                                                                     TConnection.Parameter( "info", MySqlDbType.VarChar, info ) ,
                                                                      TConnection.Parameter( "DateTimeE", MySqlDbType.Int32, TConvert.ToDateMin(DateTime.Now) ) } );
    }

    /// <summary>
    /// Reads an Excel sheet whose first row holds the headers, and inserts or updates one product
    /// per data row, matched on Code. The header names to look for come from the Code, HCode, Name
    /// and Pcode upload parameters. The return value is always empty.
    /// </summary>
    static string UploadList(TConnection conn, string filePath, NameValueCollection pars) { 
        string table = TWebApi.TWebUtil.UploadPar(pars, "Tab");
        string codeHeader = TWebApi.TWebUtil.UploadPar(pars, "Code");
        string hcodeHeader = TWebApi.TWebUtil.UploadPar(pars, "HCode");
        string nameHeader = TWebApi.TWebUtil.UploadPar(pars, "Name");
        string pcodeHeader = TWebApi.TWebUtil.UploadPar(pars, "Pcode");

        using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read)) {
            using (IExcelDataReader reader = TExcel.ExcelReader(stream,filePath)) {

                    // A sheet with no rows at all throws, with the table name added to the
                    // message.
                    if (!reader.Read()) {
                        throw new Exception(gx.axa(5457) + table);
                    }

                int codeIndex = TLibs.TExcel.HeaderIndex( reader, codeHeader, 0 );
                int hcodeIndex = TLibs.TExcel.HeaderIndex( reader, hcodeHeader, 0 );
                int nameIndex = TLibs.TExcel.HeaderIndex( reader, nameHeader, 0 );
                int pcodeIndex = TLibs.TExcel.HeaderIndex( reader, pcodeHeader, 0 );

                while (reader.Read()) {
                    string code = TLibs.TExcel.ReadString(reader, codeIndex);
                    // Rows with an empty code cell are skipped, since Code is the lookup key.
                    if (code.Length == 0) {
                        continue;
                    }
                    string hcode = TLibs.TExcel.ReadString(reader, hcodeIndex);
                    string name = TLibs.TExcel.ReadString(reader, nameIndex);
                    string pcode = TLibs.TExcel.ReadString(reader, pcodeIndex);

                    string insSub = string.Empty, insVal = string.Empty;
                    string updVal = string.Empty;
                    List<MySqlParameter> fieldPars = new List<MySqlParameter>();

                    // The same field list builds both the insert columns and values and the update
                    // SET text, with one shared parameter list.
                    TLibs.TString.AddField( ref insSub, ref insVal, ref updVal, fieldPars, "Code", MySqlDbType.VarChar, code, null );
                    TLibs.TString.AddField( ref insSub, ref insVal, ref updVal, fieldPars, "HCode", MySqlDbType.VarChar, hcode, null );
                    TLibs.TString.AddField( ref insSub, ref insVal, ref updVal, fieldPars, "Name", MySqlDbType.VarChar, name, null );
                    TLibs.TString.AddField( ref insSub, ref insVal, ref updVal, fieldPars, "Pcode", MySqlDbType.VarChar, pcode, null );

                    MySqlParameter codePar = TConnection.Parameter( "Code", MySqlDbType.VarChar, code );
                    uint id = Convert.ToUInt32(conn.ExecScalar("select pcode from product where Code=?Code", new MySqlParameter[] { codePar }));
                    // A lookup result of 0 means no product has this code yet, so a new row is
                    // inserted and its generated id is taken. Otherwise the existing row is
                    // updated, with pcode appended for the WHERE clause.
                    if (id == 0) {
                        conn.ExecNonQuery($"insert into product ({insSub.Substring(1)}) values ({insVal.Substring(1)})", out long insId, out _, fieldPars.ToArray());
                        id = (uint)insId;
                    } else {
                        fieldPars.Add( TConnection.Parameter( "pcode", MySqlDbType.UInt16, id ) );
                        conn.ExecNonQuery($"update product set {updVal.Substring(1)} where pcode=?pcode", fieldPars.ToArray());
                    }
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Adds one row of cols empty strings.
    /// </summary>
    public static void AddBlank(List<string[]> list, int cols) {
        string[] s = new string[cols];
        for (int i=0; i<cols; i++) {
            s[i] = string.Empty;
        }
        list.Add(s);
    }
    public static void AddBlank3(List<string[]> list) {
        list.Add(new string[] { string.Empty, string.Empty, string.Empty } );
    }
    /// <summary>
    /// The three-column helpers lay out report rows as label, item amount and total column.
    /// AddItem3 indents the label by three spaces and AddTotal3 puts the figure in the third
    /// column.
    /// </summary>
    public static void AddLabel3(List<string[]> list, string name) {
        list.Add(new string[] { name, string.Empty, string.Empty });
    }
    public static void AddItem3(List<string[]> list, string name, decimal amount) {
        list.Add(new string[] { "   " + name, TLibs.TString.FormatNum( amount ), string.Empty});
    }
    public static void AddTotal3(List<string[]> list, string name, decimal total) {
        list.Add(new string[] { name, string.Empty, TLibs.TString.FormatNum( total ) });
    }

    public static void LoadSetup(TConnection conn) {
    }

    /// <summary>
    /// Upserts the stock row keyed on the prloc unique key. On a duplicate, qty is added to the
    /// stored quantity while kdat and cost are replaced. For example, a stored qty of 5 with qty 3
    /// becomes 8.
    /// </summary>
    static void UpdateProductLocation(TConnection conn, uint codeId, byte locId, uint productId, int date, decimal cost, ushort qty) {
        MySqlParameter[] pars = { TConnection.Parameter("pcode", MySqlDbType.UInt32, codeId), TConnection.Parameter("locid", MySqlDbType.UByte, locId),
                                       TConnection.Parameter("productid", MySqlDbType.UInt32, productId), TConnection.Parameter("kdat", MySqlDbType.Int32, date),
                                       TConnection.Parameter("cost", MySqlDbType.NewDecimal, cost), TConnection.Parameter("qty", MySqlDbType.UInt16, qty) };
        conn.ExecNonQuery( "INSERT INTO prloc (pcode,locid,productid,kdat,cost,qty) VALUES (?pcode,?locid,?productid,?kdat,?cost,?qty) ON DUPLICATE KEY UPDATE qty=prloc.qty+VALUES(qty),kdat=VALUES(kdat),cost=VALUES(cost)", pars );
    }

    /// <summary>
    /// Each dot-separated part is wrapped in backticks, and backticks inside a part are doubled.
    /// For example, db.my`tab becomes `db`.`my``tab`.
    /// </summary>
    public static string QuoteName(string name) {
        string[] parts = name.Split('.');
        for (int i = 0; i < parts.Length; i++) {
            parts[i] = "`" + parts[i].Replace("`", "``") + "`";
        }
        return string.Join(".", parts);
    }

    /// <summary>
    /// Splits on commas, trims each name and quotes it. For example, "a, b.c" becomes `a`,`b`.`c`.
    /// </summary>
    public static string QuoteNames(string names) {
        return string.Join(",", Array.ConvertAll(names.Split(','), name => QuoteName(name.Trim())));
    }

    /// <summary>
    /// Reads the LastPrice setting stored for this product in setupstock and converts it with
    /// TConvert.ToDecimal.
    /// </summary>
    static decimal GetLastPrice(TConnection conn, uint pcode) {
        return TConvert.ToDecimal(conn.ExecScalar("select value from setupstock where varname='LastPrice' and pcode=?pcode", new MySqlParameter[]{ TConnection.Parameter("pcode", MySqlDbType.UInt32, pcode) }));
    }

}
//*********************************************************************************************

public class Dept {
    /// <summary>
    /// A plain holder of id, code and name with no logic of its own.
    /// </summary>
    uint id;
    public uint Id { get { return id; } set { id = value; } }

    string code;
    public string Code { get { return code; } set { code = value; } }

    string name;
    public string Name { get { return name; } set { name = value; } }
}
//*********************************************************************************************

public class Product {
    /// <summary>
    /// A plain holder of id, code and name with no logic of its own; it is filled and read by other
    /// code.
    /// </summary>
    uint id;
    public uint Id { get { return id; } set { id = value; } }

    string code;
    public string Code { get { return code; } set { code = value; } }

    string name;
    public string Name { get { return name; } set { name = value; } }
}
//*********************************************************************************************

}
