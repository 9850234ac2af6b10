/*
 * Declares the numeric indexes for caches, tables and fields, and registers them with TLookup at
 * startup. Each table entry pairs a TableIndex with a database table name and the FieldIndex
 * values to load for it. A separate list maps each FieldIndex to its column name. Global.asax
 * calls Initialize once, and later reads go through these indexes, as in GetTableRowX(Table_Setup,
 * 1).
 */
using System;
using System.Net.Mail;
using TLibs;
using System.Linq;
using TWebApi;
using System.Threading.Tasks;
using System.Diagnostics.Contracts;

namespace SyriVel
{
    public static class Lookup
    {
        /// <summary>
        /// The three keys, 0 to 2, are passed in this order to TLookup.Initialize.
        /// </summary>
        public static readonly CacheKey CacheKey_IdCache = 0;
        public static readonly CacheKey CacheKey_CodeCache = (CacheKey)1;
        public static readonly CacheKey CacheKey_ObjectCache = (CacheKey)2;

        /// <summary>
        /// Table indexes run 0 to 8 with no gaps, and Table_EnumCount (9) is the table count passed
        /// to TLookup. Adding a table means giving it the next index, raising Table_EnumCount by
        /// one and adding its entry in Initialize. Table_None (-1) lies outside that range.
        /// </summary>
        public static readonly TableIndex Table_None = (TableIndex)(-1), Table_Setup = 0, Table_Users = (TableIndex)1, Table_UserLevel = (TableIndex)2;
        public static readonly TableIndex Table_Branch = (TableIndex)3, Table_Office = (TableIndex)4, Table_Item = (TableIndex)5, Table_DbFilesSetupPics = (TableIndex)6, Table_DbFilesUsersPhoto = (TableIndex)7, Table_DbFilesItemPhoto = (TableIndex)8, Table_EnumCount = (TableIndex)9;

        /// <summary>
        /// Field indexes run 0 to 27 without gaps, and Field_EnumCount (28) is the count passed to
        /// TLookup. Each index from 0 to 27 has exactly one column-name pair in Initialize, so a
        /// new field needs both a new index and a pair.
        /// </summary>
        public static readonly FieldIndex Field_None = (FieldIndex)(-1), Field_Id = 0, Field_Code = (FieldIndex)1, Field_Name = (FieldIndex)2, Field_Address = (FieldIndex)3, Field_TelNo = (FieldIndex)4, Field_Passwordh = (FieldIndex)5;
        public static readonly FieldIndex Field_Level = (FieldIndex)6, Field_Master = (FieldIndex)7, Field_Menu = (FieldIndex)8, Field_Priv = (FieldIndex)9, Field_Photo = (FieldIndex)10, Field_FileName = (FieldIndex)11, Field_Sex = (FieldIndex)12, Field_Type = (FieldIndex)13, Field_Dept = (FieldIndex)14, Field_Branch = (FieldIndex)15, Field_Office = (FieldIndex)16, Field_Location = (FieldIndex)17, Field_Unit = (FieldIndex)18;
        public static readonly FieldIndex Field_OfficeOnly = (FieldIndex)19, Field_Company = (FieldIndex)20, Field_CompanyHide = (FieldIndex)21, Field_CompanyStyle = (FieldIndex)22, Field_Acronym = (FieldIndex)23, Field_LogoMain = (FieldIndex)24;
        public static readonly FieldIndex Field_LogoWidth = (FieldIndex)25, Field_LogoHeight = (FieldIndex)26, Field_Govt = (FieldIndex)27, Field_EnumCount = (FieldIndex)28;

        /// <summary>
        /// Object_None uses the same -1 value and TableIndex type as Table_None.
        /// </summary>
        public static readonly TableIndex Object_None = (TableIndex)(-1);

        /// <summary>
        /// Forwards branchId and cacheUrl to TLookup.Initialize along with the fixed index tables,
        /// and completes when that call does.
        /// </summary>
        public static async Task Initialize(byte branchId, string cacheUrl)
        {
            // TApp.Database is read when this array is built, so the three file tables get
            // whatever database prefix is set at that moment. Field_Id is listed in no table's
            // FieldIndexes but still has a column mapping. Field_Branch and Field_Office map to
            // columns named the same as the branch and office tables. The four trailing lambdas do
            // nothing.
            await TLookup.Initialize(branchId, Table_EnumCount, Field_EnumCount, CacheKey_IdCache, CacheKey_CodeCache, CacheKey_ObjectCache,
                          new (TableIndex, TableData)[]
                            {(Table_Setup, new() { TableName = "setup", FieldIndexes = new[] { Field_Company, Field_CompanyHide, Field_CompanyStyle, Field_Acronym, Field_LogoMain,
                                                                                      Field_LogoWidth, Field_LogoHeight, Field_Govt, Field_Address, Field_TelNo } })
                            ,(Table_Users, new() { TableName = "ltbl91", FieldIndexes = new[] { Field_Code, Field_Name, Field_Photo, Field_Level, Field_Master, Field_Passwordh,
                                                                                   Field_Dept, Field_Branch, Field_Office, Field_Location, Field_OfficeOnly } })
                            ,(Table_UserLevel, new() { TableName = "ltbl92", FieldIndexes = new[] { Field_Menu, Field_Priv } })
                            ,(Table_Branch, new() { TableName = "ltbl09", FieldIndexes = new[] { Field_Code, Field_Name, Field_Address, Field_TelNo } })
                            ,(Table_Office, new() { TableName = "ltbl10", FieldIndexes = new[] { Field_Code, Field_Name } })
                            ,(Table_Item, new() { TableName = "ltbl13", FieldIndexes = new[] { Field_Code, Field_Name, Field_Unit } })
                            ,(Table_DbFilesSetupPics, new() { TableName = TApp.Database+".dbfile11", FieldIndexes = new[] { Field_FileName } })
                            ,(Table_DbFilesUsersPhoto, new() { TableName = TApp.Database+".dbfile17", FieldIndexes = new[] { Field_FileName } })
                            ,(Table_DbFilesItemPhoto, new() { TableName = TApp.Database+".dbfile19", FieldIndexes = new[] { Field_FileName } })
                            }, new[] { (Field_Id,"id"), (Field_Code,"code"), (Field_Name,"name"), (Field_Address,"address"), (Field_TelNo,"telno"), (Field_Passwordh,"passwordh"), (Field_Level,"level"), (Field_Master,"master"), (Field_Menu,"menu"), (Field_Priv,"priv"),
                                      (Field_Photo,"photo"), (Field_FileName,"filename"), (Field_Sex,"sex"), (Field_Type,"type"), (Field_Dept,"dept"), (Field_Branch,"ltbl09"), (Field_Office,"ltbl10"), (Field_Location,"location"), (Field_Unit,"unit"),
                                      (Field_OfficeOnly,"officeonly"), (Field_Company,"company"), (Field_CompanyHide,"companyhide"), (Field_CompanyStyle,"companystyle"), (Field_Acronym,"acronym"), (Field_LogoMain,"logomain"),
                                      (Field_LogoWidth,"iwidth"), (Field_LogoHeight,"iheight"), (Field_Govt,"govt")}, (i, v) => { }, (i, v) => { }, (i, v) => { },
                                                                                                                                                                  (i) => { }, "FENVIVIA_CYDABEX_DB", cacheUrl);

        }
    }
}
