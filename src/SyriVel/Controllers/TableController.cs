/*
 * Serves a Web API over one shared MySQL connection: company setup data, login, lookup-cache
 * eviction, generic searches, record insert, update and delete, transaction-number allocation,
 * client-supplied queries, file upload and download, and signatory settings. Most actions read a
 * JSON body into one of the nested request classes and build SQL from it, either from decrypted
 * client SQL or from table and field names in the request. They run that SQL through the static
 * Conn and return JSON, or an ErrorResult from their catch. Writes that touch cached rows then
 * call TLookup.DeleteRow or DeleteCode, and insert, update and delete also run optional ExecAfter
 * hooks and log a user activity. State shared across requests lives in static fields: the backup
 * URL, pending upload results keyed by upload id, and the time of the last table check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using Jil;
using TLibs;
using TWebApi;

#pragma warning disable 1591

namespace SyriVel.Controllers
{
	//------------------------------------------------------------------------
	// TableController
	//------------------------------------------------------------------------

	public class TableController : ApiController
    {
		/// <summary>
		/// Shape of the JSON returned by the company and companynl actions; companynl leaves logo
		/// empty and both logo sizes zero.
		/// </summary>
		public struct BranchRec
		{
			public byte id;
			public string name;
			public byte nameHide;
			public string nameStyle;
			public string address;
			public string telNo;
			public string database;
			public string logo;
			public ushort logoWidth;
			public ushort logoHeight;
			public string[] others;
		}

		/// <summary>
		/// Body for evicting one cached row; TableIndex is cast straight to the TableIndex enum.
		/// </summary>
		public class RequestCacheDeleteRow
		{
			public int TableIndex;
			public uint Id;
		}

		public class RequestCacheDeleteCode
		{
			public int TableIndex;
			public string Code;
		}

		/// <summary>
		/// Has no fields; CacheDeleteSetup reads a body of this type and ignores its content.
		/// </summary>
		public class RequestCacheDeleteSetup
		{
		}

		/// <summary>
		/// Serialized whole and forwarded unchanged to the backup service by DatabaseBackupUrl.
		/// </summary>
		public class RequestDatabaseBackupUrl
		{
			public string Database;
		}

		public class RequestSearchId
		{
			public string TableName;
			public uint Id;
			public byte[] Sql;
			public string OtherFields;
			/// <summary>
			/// Appended verbatim after the generated text, so it carries its own leading keyword
			/// such as WHERE, AND or ORDER BY.
			/// </summary>
			public string Cond;
			public RequestParam[] Pars;
		}

		public class RequestSearchCode
		{
			public string TableName;
			public string Code;
			public byte[] Sql;
			public string OtherFields;
			public string Cond;
			public RequestParam[] Pars;
		}

		public class RequestSearchNext
		{
			public string TableName;
			public string Code;
			public byte[] Sql;
			public string OtherFields;
			public string Operator;
			public string Cond;
			public RequestParam[] Pars;
		}

		/// <summary>
		/// Body for the searchlike action, which builds a LIKE or full-text pattern from the words
		/// in Value.
		/// </summary>
		public class RequestSearchLike
		{
			public string TableName;
			public string Field;
			public string Value;
			public byte[] Sql;
			public string OtherFields;
			/// <summary>
			/// With 0, a single word only matches at the start of the field; any other value also
			/// matches it inside the field.
			/// </summary>
			public byte IsName;
			/// <summary>
			/// With 0, a WHERE is generated; otherwise the Sql prefix or Cond must already hold
			/// one, because the match test is joined with AND.
			/// </summary>
			public byte IsWhere;
			/// <summary>
			/// 1 switches to MATCH ... AGAINST in boolean mode; any other value uses LIKE.
			/// </summary>
			public byte FullText;
			public string Cond;
			/// <summary>
			/// Spliced into LIMIT; as a byte it caps results at 255 rows.
			/// </summary>
			public byte Limit;
			public RequestParam[] Pars;
		}

		/// <summary>
		/// Body for idfieldarr. Field may hold several names, and Cond, when not empty, is appended
		/// after a space.
		/// </summary>
		public class RequestIdFieldArr
		{
			public string TableName;
			public string Field;
			public string Cond;
			public RequestParam[] Pars;
		}

		/// <summary>
		/// UserId and UserType name the account whose password changes. The R-prefixed fields name
		/// who made the change and go to the activity log. A leading '*' in RActInfo marks an owner
		/// action.
		/// </summary>
		public class RequestChangePassword
		{
			public uint UserId;
			public byte UserType;
			public string OldPp;
			public string NewPp;
			/// <summary>
			/// Compared with the literal "password"; only then is OldPp checked against the stored
			/// hash.
			/// </summary>
			public string Retype;
			public uint RUserId;
			public byte RUserType;
			public byte RActForm;
			public string RActInfo;
		}

		public class RequestInitPassword
		{
			public string TableName;
		}

		/// <summary>
		/// UniqIndex packs indexes into Pars as decimal digits, and -1 skips the uniqueness check.
		/// ExecPar counts the leading Pars written by the INSERT, with -1 meaning all. ExecAfter
		/// indexes Program.ExecAfter, with 0 meaning none.
		/// </summary>
		public class RequestNewRecord
		{
			public string TableName;
			public RequestParam[] Pars;
			/// <summary>
			/// Example: 31 checks Pars[1], then Pars[3]. Index 0 can only be checked alone (0) or
			/// as a low digit (10 checks Pars[0], then Pars[1]). Only the first ten Pars can be
			/// named.
			/// </summary>
			public short UniqIndex;
			public string UniqCond;
			public byte ExecAfter;
			public short ExecPar;
			public uint UserId;
			public byte UserType;
			public byte ActForm;
			public string ActInfo;
		}

		/// <summary>
		/// Field defaults to "id" when null. Cond is appended right after the id value with no
		/// separator, so it must start with a space. TableIndex -1 skips cache eviction.
		/// </summary>
		public class RequestUpdateRecord
		{
			public string TableName;
			public string Field;
			public uint Id;
			public string Cond;
			public RequestParam[] Pars;
			public short UniqIndex;
			public string UniqCond;
			public byte ExecAfter;
			public short ExecPar;
			public int TableIndex;
			public uint UserId;
			public byte UserType;
			public byte ActForm;
			public string ActInfo;
		}

		/// <summary>
		/// Par.Type indexes both TWebUtil.SqlDataTypes and TWebUtil.ParamValue to type and convert
		/// Par.Value.
		/// </summary>
		public class RequestUpdateField
		{
			public string TableName;
			public uint Id;
			public RequestParam Par;
			public byte ExecAfter;
			public int TableIndex;
		}

		public class RequestUpdateFields
		{
			public string TableName;
			public uint Id;
			public RequestParam[] Pars;
			public byte ExecAfter;
			public int TableIndex;
		}

		/// <summary>
		/// TranTables is a comma list of "table" or "table.column" entries that must not reference
		/// Id. BeforeDelete and ExecAfter index hook tables, with 0 meaning none. A leading '@' or
		/// '*' in ActInfo changes the logged text.
		/// </summary>
		public class RequestDeleteRecord
		{
			public string TableName;
			public string TranTables;
			public string TranCond;
			public uint Id;
			public string Cond;
			public byte BeforeDelete;
			public byte ExecAfter;
			public RequestParam[] ExecPars;
			public int TableIndex;
			public uint UserId;
			public byte UserType;
			public byte ActForm;
			public string ActInfo;
		}

		/// <summary>
		/// TranNo is the number the caller wants. NewTranId returns 0 through an InfoResult when
		/// that number is already taken.
		/// </summary>
		public class RequestNewTranId
		{
			public string TranTable;
			public byte TranType;
			public string TranField;
			public uint TranNo;
			public string StationField;
			public ushort StationId;
			public ushort User;
		}

		/// <summary>
		/// Body for newtranno, which allocates the number itself; StationField empty means no
		/// station column.
		/// </summary>
		public class RequestNewTranNo
		{
			public string TranTable;
			public byte TranType;
			public string TranField;
			public string StationField;
			public ushort StationId;
			public ushort User;
		}

		public class RequestTranExist
		{
			public string Field;
			public string TranTables;
			public string Cond;
			public uint Id;
		}

		/// <summary>
		/// Sql is encrypted client SQL; Pars are converted by TWebUtil.GetPars.
		/// </summary>
		public class RequestQuery
		{
			public byte[] Sql;
			public RequestParam[] Pars;
		}

		/// <summary>
		/// ProgressId is the key the progress action polls while this query reads rows.
		/// </summary>
		public class RequestQueryProgress
		{
			public byte[] Sql;
			public RequestParam[] Pars;
			public int ProgressId;
		}

		public class RequestIdFromField
		{
			public string TableName;
			public string Field;
			public string Value;
		}

		public class RequestFieldFromId
		{
			public string TableName;
			public string Field;
			public uint Id;
		}

		public class RequestFieldsFromId
		{
			public string TableName;
			public string Fields;
			public uint Id;
		}

		public class RequestIdCheckExist
		{
			public string Table;
			public string Cond;
		}

		public class RequestIdName
		{
			public string TableName;
			public string Name;
			public bool AutoCode;
			public bool Casing;
		}

		/// <summary>
		/// Multiple nonzero runs each ';'-separated statement separately. ExecPar limits how many
		/// Pars are bound, with -1 meaning all. UserId 0 skips the activity log.
		/// </summary>
		public class RequestNonQuery
		{
			public byte[] Sql;
			public RequestParam[] Pars;
			public byte Multiple;
			public byte ExecAfter;
			public short ExecPar;
			public uint UserId;
			public byte UserType;
			public byte ActForm;
			public string ActInfo;
		}

		public class RequestRetrieveFile
		{
			public string SaveFolder;
			public string Database;
			public string ImageTable;
			public uint ImageId;
			public string FileName;
		}

		/// <summary>
		/// Checked 1 stamps the current time into the field; any other value writes 0.
		/// </summary>
		public struct IdCheckedRec
		{
			public uint Id;
			public byte Checked;
		}

		public class RequestMarkValue
		{
			public string TableName;
			public string Field;
			public byte Value;
			public string UserField;
			public ushort User;
			public uint[] IdArr;
		}

		/// <summary>
		/// Each item sets the time field of one row; see MarkDateMin.
		/// </summary>
		public class RequestMarkTime
		{
			public string TableName;
			public string Field;
			public string UserField;
			public ushort User;
			public IdCheckedRec[] Items;
		}

		public class RequestCountSubAccts
		{
			public string TableName;
			public ushort Parent;
		}

		/// <summary>
		/// Each Data row is [name, position, heading, width]; the width text must parse as ushort.
		/// </summary>
		public class RequestSaveSignatories
		{
			public uint UserId;
			public byte UserType;
			public byte ActForm;
			public string[][] Data;
		}

		public class RequestGetSignatories
		{
			public uint UserId;
			public byte UserType;
			public byte ActForm;
		}

		/// <summary>
		/// Prefix plus Digits zero-padded digits make one code. Cond is placed after the LIKE test,
		/// so it should begin with AND.
		/// </summary>
		public class RequestNewCode
		{
			public string TableName;
			public string Prefix;
			public byte Digits;
			public string Cond;
		}

		/// <summary>
		/// ApiController instances are created per request, so the connection and the fields below
		/// are static and shared by all requests.
		/// </summary>
		private static readonly TConnection Conn = new TConnection();
		/// <summary>
		/// Read lazily from the "DbBackup" app setting and kept; stays null while the setting is
		/// blank, so it is read again on the next call.
		/// </summary>
		private static string _dbBackup = null;
		/// <summary>
		/// UploadFile stores a result or error text under the client's upload id, and UploadResult
		/// removes and returns it, so each result is handed out once.
		/// </summary>
		private static ConcurrentDictionary<int, string> _uploadResults = new ConcurrentDictionary<int, string>();
		/// <summary>
		/// Starts eight hours in the past so the first DbCheckRepair call after start-up passes the
		/// eight-hour gate.
		/// </summary>
		private static DateTime _lastChecked = DateTime.Now.AddHours(-8);

		// TableController.CompanyNoLogo
		//------------------------------------------------------------------------

		[HttpGet,Route("companynl")]
		public async Task<IHttpActionResult> CompanyNoLogo ()
		{
			try
			{
				// Only keeps the method async; nothing is awaited for real.
				await Task.CompletedTask;

				// Both company actions read row 1 of the setup table through TLookup.
				var cRow = TLookup.GetRowX(Lookup.Table_Setup, 1);

				// Same record as Company, but the logo name is empty and both sizes are zero, so
				// no file lookup happens.
				return TWebUtil.OkJson(new BranchRec {id = Program.BranchId, name = Program.BranchName,
					nameHide = TLookup.GetByte(cRow, Lookup.Table_Setup, Lookup.Field_CompanyHide),
					nameStyle = TLookup.GetString(cRow, Lookup.Table_Setup, Lookup.Field_CompanyStyle),
					address = Program.BranchAddress, telNo = Program.BranchTelNo,
					database = TApp.Database,
					logo = string.Empty,
					logoWidth = 0,
					logoHeight = 0,
					others = Program.BranchOthers()});
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.Company
		//------------------------------------------------------------------------

		[HttpGet,Route("company")]
		public async Task<IHttpActionResult> Company ()
		{
			try
			{
				await Task.CompletedTask;

				var cRow = TLookup.GetRowX(Lookup.Table_Setup, 1);

				// The byte stored in setup is used as the row id in the setup pictures table to
				// find the logo file name.
				var logoId = TLookup.GetByte(cRow, Lookup.Table_Setup, Lookup.Field_LogoMain);

				return TWebUtil.OkJson(new BranchRec {id = Program.BranchId, name = Program.BranchName,
					nameHide = TLookup.GetByte(cRow, Lookup.Table_Setup, Lookup.Field_CompanyHide),
					nameStyle = TLookup.GetString(cRow, Lookup.Table_Setup, Lookup.Field_CompanyStyle),
					address = Program.BranchAddress, telNo = Program.BranchTelNo,
					database = TApp.Database,
					logo = TLookup.GetStringX(Lookup.Table_DbFilesSetupPics, Lookup.Field_FileName, logoId),
					logoWidth = TLookup.GetUShort(cRow, Lookup.Table_Setup, Lookup.Field_LogoWidth),
					logoHeight = TLookup.GetUShort(cRow, Lookup.Table_Setup, Lookup.Field_LogoHeight),
					others = Program.BranchOthers()});
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.Login
		//------------------------------------------------------------------------

		[HttpPost, Route("login")]
		public async Task<IHttpActionResult> Login ()
		{
			try
			{
				// Setup is loaded on every login call, before the body is read and handed to
				// Program.Login, which builds the result.
				Program.LoadSetup(Conn);
				return Program.Login(await TWebUtil.RequestJson<RequestLoginData>(Request));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.CacheDeleteRow
		//------------------------------------------------------------------------

		[HttpPost, Route("cachedeleterow")]
		public async Task<IHttpActionResult> CacheDeleteRow ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestCacheDeleteRow>(Request);
				// Drops the cached row with this id for the given table index; nothing checks that
				// the int is a defined TableIndex.
				TLookup.DeleteRow((TableIndex)par.TableIndex, par.Id);
				return TWebUtil.OkNull();
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.CacheDeleteCode
		//------------------------------------------------------------------------

		[HttpPost, Route("cachedeletecode")]
		public async Task<IHttpActionResult> CacheDeleteCode ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestCacheDeleteCode>(Request);
				TLookup.DeleteCode((TableIndex)par.TableIndex, par.Code);
				return TWebUtil.OkNull();
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.CacheDeleteSetup
		//------------------------------------------------------------------------

		[HttpPost, Route("cachedeletesetup")]
		public async Task<IHttpActionResult> CacheDeleteSetup ()
		{
			try
			{
				// The body is read but unused; row 1 of setup is the row the company actions read.
				await TWebUtil.RequestJson<RequestCacheDeleteSetup>(Request);
				TLookup.DeleteRow(Lookup.Table_Setup, 1);
				return TWebUtil.OkNull();
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.Version
		//------------------------------------------------------------------------

		[HttpGet, Route("version")]
		public IHttpActionResult Version ()
		{
			// Returns "<app version>-<custom version>".
			try { return Ok(TApp.Version + "-" + TWebUtil.CustomVersion); }
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.Date
		//------------------------------------------------------------------------

		[HttpGet, Route("date")]
		public IHttpActionResult Date ()
		{
			// Today's date as the integer form produced by TConvert.ToDateInt.
			try { return Ok(TConvert.ToDateInt(DateTime.Now)); }
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.EnableImportData
		//------------------------------------------------------------------------

		[HttpGet, Route("enableimportdata")]
		public IHttpActionResult EnableImportData ()
		{
			try
			{
				var cVal = TWebUtil.AppSettings("EnableImportData", "");
				// "on" matches exactly, and "true" in any casing also counts. So "True" gives on,
				// "ON" gives off, and the empty default gives off.
				return Ok(cVal == "on" || cVal.ToUpper() == "TRUE" ? "on" : "off");
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.DatabaseBackupUrl
		//------------------------------------------------------------------------

		[HttpPost, Route("dbbackupurl")]
		public async Task<IHttpActionResult> DatabaseBackupUrl ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestDatabaseBackupUrl>(Request);
				// The first call, or the first after a blank setting, reads the app setting.
				if (_dbBackup == null)
				{
					_dbBackup = TWebUtil.AppSettings("DbBackup", "");
					if (string.IsNullOrWhiteSpace(_dbBackup))
					{
						// Reset so a blank setting is not remembered as a usable URL.
						_dbBackup = null;
						return new ErrorResult("No Database Backup!");
					}
				}
				// Forwards the request to the backup service at /dbbackupurl and relays its text
				// reply.
				var cRet = await THttp.PostStringAsync(_dbBackup, "/dbbackupurl", JSON.Serialize(par));
				// A reply starting with "API:" is an error text from the remote side, returned
				// without that prefix. The length test keeps Substring from throwing on replies
				// shorter than four characters.
				return cRet.Length > 3 && cRet.Substring(0, 4) == "API:"
					? new ErrorResult(cRet.Substring(4))
					: Ok(cRet);
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.SearchId
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("searchid")]
		public async Task<IHttpActionResult> SearchId ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestSearchId>(Request);
				// The decrypted text's length chooses between generated SQL and the client's own
				// SELECT prefix.
				var cSql = TSecurity.DecryptXpr(par.Sql);
				switch (cSql.Length)
				{
					// No id test is added in the generated forms, so Cond supplies any WHERE
					// clause and can refer to @id, which is still bound below.
					case 0:
						cSql = $"SELECT {Program.QuoteNames(par.OtherFields)} FROM {Program.QuoteName(par.TableName)} {par.Cond}";
						break;
					case 1:
						cSql = $"SELECT * FROM {Program.QuoteName(par.TableName)} {par.Cond}";
						break;
					default:
						// Finds a one-letter table alias in the client prefix. For "SELECT A.name
						// FROM ..." index 7 is 'A' and index 8 is '.', so the test becomes
						// "A.id=@id". Text shorter than nine characters throws and comes back as
						// an ErrorResult.
						var cAlias = cSql[8] == '.' ? $"{cSql[7]}." : string.Empty;
						// The client prefix must stop before any WHERE, because one is appended
						// here; Cond follows the id test.
						cSql = $"{cSql} WHERE {cAlias}id=@id {par.Cond}";
						break;
				}

				MySqlParameter[] cPars;
				// With no extra parameters only @id is bound.
				if (par.Pars == null)
				{
					cPars = new [] { new MySqlParameter("@id", par.Id) };
				}
				else
				{
					// The 1 asks GetPars for a spare slot at the end, and @id fills it at index
					// Pars.Length.
					cPars = TWebUtil.GetPars(par.Pars, 1);
					cPars[par.Pars.Length] = new MySqlParameter("@id", par.Id);
				}
				using (new PooledReader(Conn, out var cReader, cSql, cPars))
				{
					// Only the first row is returned, as a JSON string array; no match gives a
					// null body, where SearchCode and SearchNext return BadResult.
					return cReader.Read() ? 
						Ok(JSON.Serialize(TSql.ReadRow(cReader, cReader.FieldCount))) :
						Ok<object>(null);
				}
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.SearchCode
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("searchcode")]
		public async Task<IHttpActionResult> SearchCode ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestSearchCode>(Request);
				// Same three query forms as SearchId, but matching on code with @code.
				var cSql = TSecurity.DecryptXpr(par.Sql);
				switch (cSql.Length)
				{
					case 0:
						cSql = $"SELECT {Program.QuoteNames(par.OtherFields)} FROM {Program.QuoteName(par.TableName)} {par.Cond}";
						break;
					case 1:
						cSql = $"SELECT * FROM {Program.QuoteName(par.TableName)} {par.Cond}";
						break;
					default:
						var cAlias = cSql[8] == '.' ? $"{cSql[7]}." : string.Empty;
						cSql = $"{cSql} WHERE {cAlias}code=@code {par.Cond}";
						break;
				}

				MySqlParameter[] cPars;
				if (par.Pars == null)
				{
					cPars = new [] { new MySqlParameter("@code", par.Code) };
				}
				else
				{
					cPars = TWebUtil.GetPars(par.Pars, 1);
					cPars[par.Pars.Length] = new MySqlParameter("@code", par.Code);
				}
				using (new PooledReader(Conn, out var cReader, cSql, cPars))
				{
					// No match is reported as BadResult rather than null.
					return cReader.Read() ? 
						Ok(JSON.Serialize(TSql.ReadRow(cReader, cReader.FieldCount))) :
						new BadResult();
				}
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.SearchNext
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("searchnext")]
		public async Task<IHttpActionResult> SearchNext ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestSearchNext>(Request);
				var cSql = TSecurity.DecryptXpr(par.Sql);
				// ">" with ascending order gives the smallest code above Code. Any other operator,
				// with descending order, gives the largest code on that side, for example the
				// nearest lower code for "<".
				var cZ = par.Operator == ">" ? "" : " DESC";
				switch (cSql.Length)
				{
					case 0:
						// Cond sits between the code test and ORDER BY, so it can only add
						// conditions.
						cSql = $"SELECT {Program.QuoteNames(par.OtherFields)} FROM {Program.QuoteName(par.TableName)} WHERE code{par.Operator}@code {par.Cond} " +
							$"ORDER BY code{cZ} LIMIT 1";
						break;
					case 1:
						cSql = $"SELECT * FROM {Program.QuoteName(par.TableName)} WHERE code{par.Operator}@code {par.Cond} " +
							$"ORDER BY code{cZ} LIMIT 1";
						break;
					default:
						// The alias found in the client prefix is used in both the WHERE test and
						// ORDER BY.
						var cAlias = cSql[8] == '.' ? $"{cSql[7]}." : string.Empty;
						cSql = $"{cSql} WHERE {cAlias}code{par.Operator}@code {par.Cond} " +
							$"ORDER BY {cAlias}code{cZ} LIMIT 1";
						break;
				}

				MySqlParameter[] cPars;
				if (par.Pars == null)
				{
					cPars = new [] { new MySqlParameter("@code", par.Code) };
				}
				else
				{
					cPars = TWebUtil.GetPars(par.Pars, 1);
					cPars[par.Pars.Length] = new MySqlParameter("@code", par.Code);
				}
				using (new PooledReader(Conn, out var cReader, cSql, cPars))
				{
					return cReader.Read() ? 
						Ok(JSON.Serialize(TSql.ReadRow(cReader, cReader.FieldCount))) :
						new BadResult();
				}
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.SearchLike
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("searchlike")]
		public async Task<IHttpActionResult> SearchLike ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestSearchLike>(Request);
				var cSql = TSecurity.DecryptXpr(par.Sql);
				// Only the two short forms are rewritten; longer client SQL is used as is, with no
				// alias handling.
				switch (cSql.Length)
				{
					case 0:
						cSql = $"SELECT {Program.QuoteNames(par.OtherFields)} FROM {Program.QuoteName(par.TableName)}";
						break;
					case 1:
						cSql = $"SELECT * FROM {Program.QuoteName(par.TableName)}";
						break;
				}

				var cFullText = par.FullText == 1;
				var cWildChar = cFullText ? "*" : "%";
				// Splits on single spaces, so two spaces in a row produce an empty word in the
				// pattern.
				var cArrVal = par.Value.Split(new [] {' '});
				string cVal;
				if (cArrVal.Length == 1)
				{
					// One word: full text gives "+word*". LIKE with IsName 0 gives "word%", a
					// prefix match. LIKE with IsName nonzero gives "%word%".
					cVal = (cFullText ? "+" : par.IsName == 0 ? string.Empty : "%") + cArrVal[0] + cWildChar;
				}
				else
				{
					var cPlus = cFullText ? "+" : string.Empty;
					// Several words: a seed character is added and then cut by Substring(1). Full
					// text "ab cd" becomes "++ab*+cd*", then "+ab*+cd*". LIKE with IsName 0
					// becomes "ab%cd%". LIKE with IsName 1 becomes "%ab%cd%".
					cVal = cFullText ? "+" : (par.IsName == 0 ? "%" : "+%");
					for (int i = 0; i < cArrVal.Length; i++) cVal += $"{cPlus}{cArrVal[i]}{cWildChar}";
					cVal = cVal.Substring(1);
				}

				var cField = Program.QuoteNames(par.Field);
				// Both forms end in a space, so a Cond appended right after it stays separated.
				var cFld = cFullText ? $"MATCH({cField}) AGAINST(@value IN BOOLEAN MODE) " : cField + " LIKE @value ";

				MySqlParameter[] cPars;
				if (par.Pars == null)
				{
					cPars = new [] { new MySqlParameter("@value", cVal) };
				}
				else
				{
					cPars = TWebUtil.GetPars(par.Pars, 1);
					cPars[par.Pars.Length] = new MySqlParameter("@value", cVal);
				}
				var cRows = new List<string[]>();
				// IsWhere 0 yields "... WHERE <match>Cond". Otherwise it yields "...Cond AND
				// <match>". Rows are ordered by the searched fields and capped at Limit.
				using (new PooledReader(Conn, out var cReader, $"{cSql}{(par.IsWhere == 0 ? $" WHERE {cFld}{par.Cond}" : $"{par.Cond} AND {cFld}")}" +
					$" ORDER BY {cField} LIMIT {par.Limit}", cPars))
				{
					TSql.ReadAll(cReader, cRows);
				}
				return TWebUtil.OkJson(cRows);
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.IdFieldArr
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("idfieldarr")]
		public async Task<IHttpActionResult> IdFieldArr ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestIdFieldArr>(Request);
				var cRows = new List<string[]>();
				// No spare slot here, because the SQL uses only the client's parameters.
				var cPars = TWebUtil.GetPars(par.Pars);
				// Cond is added after a space only when not empty; a null Cond throws and returns
				// an ErrorResult.
				using (new PooledReader(Conn, out var cReader, $"SELECT {Program.QuoteNames(par.Field)} FROM {Program.QuoteName(par.TableName)}" +
					$"{(par.Cond.Length == 0 ? string.Empty : " " + par.Cond)}", cPars))
				{
					TSql.ReadAll(cReader, cRows);
				}
				return TWebUtil.OkJson(cRows);
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.ChangePassword
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("changepassword")]
		public async Task<IHttpActionResult> ChangePassword ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestChangePassword>(Request);
				// Picks the user table for this user type; the password update and cache eviction
				// below use it.
				Program.LoginTables((UserType)par.UserType, out var cTable, out var cTableH);

				// Program.ChangePassword decides whether it handled the change itself; its Result
				// picks one of the branches below.
				var cRet = Program.ChangePassword(par);
				string cTableName, cPwField, cPw;
				switch (cRet.Result)
				{
					case ChangePasswordResult.Mismatch:
						return new BadResult();
					// Unhandled means this method updates the Field_Passwordh column of the login
					// table itself.
					case ChangePasswordResult.Unhandled:
						cTableName = TLookup.Tables[(int)cTable].Item2.TableName;
						cPwField = TLookup.Fields[(int)Lookup.Field_Passwordh].Item2;
						// Only when Retype is the literal "password" must the hashed OldPp match
						// the stored hash; other values go straight to setting the new hash.
						if (par.Retype == "password")
						{
							if (TSecurity.Hash256(par.OldPp) != TLookup.GetStringX(cTable, Lookup.Field_Passwordh, par.UserId))
								return new BadResult();
						}
						// Hashed with TSecurity.Hash256, the same function used for the comparison
						// above and by InitPassword.
						cPw = TSecurity.Hash256(par.NewPp);
						// The code is read before the row is dropped from the cache, because
						// DeleteCode needs it to drop the code entry too.
						var cCode = TLookup.GetStringX(cTable, Lookup.Field_Code, par.UserId);
						TLookup.DeleteRow(cTable, par.UserId);
						TLookup.DeleteCode(cTable, cCode);
						break;
					// Program supplies the table, the column and the ready value to store.
					case ChangePasswordResult.Handled:
						cTableName = cRet.TableName;
						cPwField = cRet.PasswordField;
						cPw = cRet.NewPassword;
						break;
					default:
						return new BadResult();
				}

				// Both branches end in this one UPDATE; names are interpolated and the id and
				// password are parameters.
				Conn.ExecNonQuery($"UPDATE {cTableName} SET {cPwField}=@password WHERE id=@id", out _, out _,
					TConnection.Parameter("@id", MySqlDbType.UInt32, par.UserId), TConnection.Parameter("@password", MySqlDbType.String, cPw));

				// RActInfo "*text" logs "text" and passes UserId as the record id. Otherwise the
				// log reads "change password:<UserId><RActInfo>" with id 0. Both are logged under
				// the R user.
				var cOwner = par.RActInfo.Length > 0 && par.RActInfo[0] == '*'; // Act by Owner?
				Program.UserAct(Conn, par.RUserId, par.RUserType, par.RActForm, (byte)SqlTranType.Update, cOwner ? 
					par.UserId : 0, 
					(cOwner ? par.RActInfo.Substring(1) : $"change password:{par.UserId.ToString()}{par.RActInfo}"));
				return TWebUtil.OkNull();
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.InitPassword
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("initpassword")]
		public async Task<IHttpActionResult> InitPassword ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestInitPassword>(Request);
				// Counts the rows given an initial password.
				var cNoUpdated = 0;
				// Selects only users whose passwordh is null or blank, with the surname from the
				// linked persons row.
				using (new PooledReaderCommand(Conn, out var cReader, out var modify, $"SELECT A.id, A.FIRSTNAME, SURNAME " +
					$"FROM {par.TableName} A LEFT JOIN persons B ON A.personid=B.id " +
					$"WHERE A.passwordh IS NULL OR LENGTH(TRIM(A.passwordh))=0"))
				{
					while (cReader.Read())
					{
						var cId = cReader.GetUInt32(0);
						var cName = cReader.GetString(1);
						// Initial password is TString.Acronym of the surname plus the trimmed
						// first name, upper-cased. If Acronym gave "D" and the first name were "
						// Ann ", the password would be "DANN".
						var cSurname = TString.Acronym(cReader.GetString(2)) + cName.Trim();
						var cPw = cSurname.ToUpper();
						// Runs on the second command handed out by PooledReaderCommand, so each
						// update is issued while the reader is still open.
						TConnection.NewNonQuery(modify, $"UPDATE {par.TableName} SET passwordh=@passwordh WHERE id=@id",
							TConnection.Parameter("@id", MySqlDbType.UInt32, cId), 
							TConnection.Parameter("@passwordh", MySqlDbType.VarChar, TSecurity.Hash256(cPw)));
						cNoUpdated++;
					}
				}

				return Ok(cNoUpdated);
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.NewRecord
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("newrecord")]
		public async Task<IHttpActionResult> NewRecord ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestNewRecord>(Request);
				// Each digit of UniqIndex names one parameter whose value must not already exist
				// in the table.
				if (par.UniqIndex != -1)
				{
					int i = par.UniqIndex;
					do
					{
						// Takes the lowest digit first: 31 gives c=1 and i=3, then c=3 and i=0,
						// which ends the loop.
						int c = i % 10;
						i /= 10;
						int cType = par.Pars[c].Type;
						string cValue = par.Pars[c].Value;

						// Empty values are skipped by ParamEmpty; otherwise a SELECT looks for an
						// existing row with this value under UniqCond.
						if (TWebUtil.ParamEmpty[cType](cValue) ||
							Conn.ExecScalar($"SELECT id FROM {par.TableName} WHERE {par.Pars[c].Name}=@value {par.UniqCond}",
								TConnection.Parameter("@value", TWebUtil.SqlDataTypes[cType], TWebUtil.ParamValue[cType].Invoke(cValue))) == null) continue;

						// The first duplicate stops the insert and names the field through
						// TString.Proper.
						return new InfoResult(string.Format("Already exists {0}: \"{1}\"", TString.Proper(par.Pars[c].Name, true), cValue));
					} while (i != 0);
				}

				// Only the first cExecPars parameters go into the INSERT; all of Pars still reach
				// the ExecAfter hook.
				int cExecPars = par.ExecPar == -1 ? par.Pars.Length : par.ExecPar;
				// Prefixes are inserted at position 0 in reverse order, so the text reads "INSERT
				// INTO <table> (<fields>) <values>)".
				TWebUtil.InsertSql(par.Pars, 0, cExecPars, 0, out var cParams, out var cFields, out var cValues);
				cFields.Insert(0, " (");
				cFields.Insert(0, par.TableName);
				cFields.Insert(0, "INSERT INTO ");
				cFields.Append(") ");
				cFields.Append(cValues.ToString());
				cFields.Append(")");
				// cId is the new row's generated id; it feeds the hook, the activity log and the
				// response.
				Conn.ExecNonQuery(cFields.ToString(), out var cId, out _, cParams);
				// The ExecAfter hook runs after the insert with the new id.
				if (par.ExecAfter != 0) Program.ExecAfter[par.ExecAfter](Conn, par.Pars, par.ExecPar, SqlTranType.Insert, (uint)cId);

				var cActInfo = par.ActInfo;
				// A leading '*' logs the rest of ActInfo and passes the new id. Otherwise the log
				// reads "add:<id><ActInfo>" with id 0.
				var cOwner = cActInfo.Length > 0 && cActInfo[0] == '*';
				var cInfo = cOwner ? cActInfo.Substring(1) : $"add:{cId.ToString()}{cActInfo}";
				Program.UserAct(Conn, par.UserId, par.UserType, par.ActForm, (byte)SqlTranType.Insert, cOwner ? (uint)cId : 0, cInfo);
				return Ok(JSON.Serialize(cId));
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.UpdateRecord
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("updaterecord")]
		public async Task<IHttpActionResult> UpdateRecord ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestUpdateRecord>(Request);
				if (par.UniqIndex != -1)
				{
					int i = par.UniqIndex;
					do
					{
						int c = i % 10;
						i /= 10;
						int cType = par.Pars[c].Type;
						string cValue = par.Pars[c].Value;

						// Same digit walk as NewRecord, but id<>@id lets a row keep its own value.
						if (!TWebUtil.ParamEmpty[cType](cValue) &&
							Conn.ExecScalar($"SELECT id FROM {par.TableName} WHERE {par.Pars[c].Name}=@value AND id<>@id {par.UniqCond}",
								TConnection.Parameter("@value", TWebUtil.SqlDataTypes[cType], TWebUtil.ParamValue[cType].Invoke(cValue)), TConnection.Parameter("@id", MySqlDbType.UInt32, par.Id)) != null)
							return new InfoResult(string.Format("Already exists {0}: \"{1}\"", TString.Proper(par.Pars[c].Name, true), cValue));
					} while (i != 0);
				}

				// Same ExecPar rule as NewRecord: -1 means every parameter goes into SET.
				int cExecPars = par.ExecPar == -1 ? par.Pars.Length : par.ExecPar;
				TWebUtil.UpdateSql(par.Pars, 0, cExecPars, 0, out var cParams, out var cSql);
				// Three inserts at position 0 build "UPDATE <table> SET <assignments>" ahead of
				// the builder's text.
				cSql.Insert(0, " SET ");
				cSql.Insert(0, par.TableName);
				cSql.Insert(0, "UPDATE ");
				cSql.Append(" WHERE ");
				// The key column defaults to id. Id is appended as a literal number, and Cond
				// follows it with no separator.
				if (par.Field == null) par.Field = "id";
				cSql.Append(par.Field);
				cSql.Append('=');
				cSql.Append(par.Id);
				if (par.Cond != null) cSql.Append(par.Cond);
				// Rows affected is the value returned to the caller.
				Conn.ExecNonQuery(cSql.ToString(), out _, out var cRowsAffected, cParams);
				if (par.ExecAfter != 0) Program.ExecAfter[par.ExecAfter](Conn, par.Pars, par.ExecPar, SqlTranType.Update, par.Id);
				// The cache is evicted by Id even when Field names another column.
				if (par.TableIndex != -1) TLookup.DeleteRow((TableIndex)par.TableIndex, par.Id);

				var cActInfo = par.ActInfo;
				var cOwner = cActInfo.Length > 0 && cActInfo[0] == '*';
				// Same '*' owner rule as NewRecord, with "edit:" as the default prefix.
				var cInfo = cOwner ? cActInfo.Substring(1) : $"edit:{par.Id.ToString()}{cActInfo}";
				Program.UserAct(Conn, par.UserId, par.UserType, par.ActForm, (byte)SqlTranType.Update, cOwner ? par.Id : 0, cInfo);
				return Ok(JSON.Serialize(cRowsAffected));
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.UpdateField
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("updatefield")]
		public async Task<IHttpActionResult> UpdateField ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestUpdateField>(Request);
				var cType = par.Par.Type;
				// Id is interpolated as a number; the value is a parameter typed by Par.Type.
				Conn.ExecNonQuery($"UPDATE {par.TableName} SET {par.Par.Name}=@value WHERE id={par.Id}",
					TConnection.Parameter("@value", TWebUtil.SqlDataTypes[cType], TWebUtil.ParamValue[cType].Invoke(par.Par.Value)));
				// The hook gets the single parameter wrapped in an array, with -1 as the count.
				if (par.ExecAfter != 0) Program.ExecAfter[par.ExecAfter](Conn, new [] { par.Par }, -1, SqlTranType.UpdateField, par.Id);
				if (par.TableIndex != -1) TLookup.DeleteRow((TableIndex)par.TableIndex, par.Id);

				return Ok<object>(null);
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.UpdateFields
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("updatefields")]
		public async Task<IHttpActionResult> UpdateFields ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestUpdateFields>(Request);
				// All parameters go into SET; the overload below wraps the text with the table
				// name and the WHERE clause.
				TWebUtil.UpdateSql(par.Pars, 0, par.Pars.Length, 0, out var cParams, out var cSql);
				TWebUtil.UpdateSql(par.TableName, cSql, $" WHERE id={par.Id.ToString()}");
				Conn.ExecNonQuery(cSql.ToString(), cParams);
				// Hooks get -1 as the parameter count, as in UpdateField.
				if (par.ExecAfter != 0) Program.ExecAfter[par.ExecAfter](Conn, par.Pars, -1, SqlTranType.UpdateField, par.Id);

				if (par.TableIndex != -1) TLookup.DeleteRow((TableIndex)par.TableIndex, par.Id);

				return Ok<object>(null);
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.DeleteRecord
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("deleterecord")]
		public async Task<IHttpActionResult> DeleteRecord ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestDeleteRecord>(Request);
				// An empty TranTables skips the reference check. Each entry is "table" or
				// "table.column", and a bare table is checked on a column named after TableName.
				if (par.TranTables.Length > 0)
				{
					var cParId = TConnection.Parameter("@id", MySqlDbType.UInt32, par.Id);
					foreach (var cItem in par.TranTables.Split(','))
					{
						var cSplit = cItem.Split('.');
						var cIdField = cSplit.Length == 1 ? par.TableName : cSplit[1];

						// Example: TableName "items" with TranTables "sales,stock.itemid" tests
						// sales.items, then stock.itemid. The first hit returns an OK JSON message
						// and nothing is deleted.
						if (Conn.ExecScalar($"SELECT id FROM {Program.QuoteName(cSplit[0])} WHERE {Program.QuoteName(cIdField)}=@id {par.TranCond} LIMIT 1", cParId) != null)
							return Ok(JSON.Serialize($"中 Exists in table [{cSplit[0]}]."));
					}
				}

				// The BeforeDelete hook runs before the DELETE, while the row still exists.
				if (par.BeforeDelete != 0) Program.BeforeDelete[par.BeforeDelete](Conn, par.Id);
				// Cond is appended directly after the id, so it needs its own leading space.
				Conn.ExecNonQuery($"DELETE FROM {Program.QuoteName(par.TableName)} WHERE id={par.Id.ToString()}{par.Cond}",
					out _, out var cRowsAffected);
				// The delete hook gets ExecPars and a count of 0.
				if (par.ExecAfter != 0) Program.ExecAfter[par.ExecAfter](Conn, par.ExecPars, 0, SqlTranType.Delete, par.Id);
				if (par.TableIndex != -1) TLookup.DeleteRow((TableIndex)par.TableIndex, par.Id);

				var cActInfo = par.ActInfo;
				// '@' and '*' both strip the first character from the logged text, but only '*'
				// passes the record id. So "@x" logs "x" with id 0, and "*x" logs "x" with Id.
				var cOwner = cActInfo.Length > 0 && cActInfo[0] == '@';
				var cNotDel = cActInfo.Length > 0 && cActInfo[0] == '*';
				var cInfo = cOwner || cNotDel ? cActInfo.Substring(1) : $"delete:{par.Id.ToString()}{cActInfo}";
				Program.UserAct(Conn, par.UserId, par.UserType, par.ActForm, (byte)SqlTranType.Delete, cNotDel ? par.Id : 0, cInfo);

				return Ok(JSON.Serialize(cRowsAffected));
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.NewTranId
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("newtranid")]
		public async Task<IHttpActionResult> NewTranId ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestNewTranId>(Request);
				// Parameters are made once and shared by the queries inside the lock.
				var cParStationId = TConnection.Parameter("@stationId", MySqlDbType.UInt16, par.StationId);
				var cParUser = TConnection.Parameter("@user", MySqlDbType.UInt16, par.User);
				var cParTranNo = TConnection.Parameter("@TranNo", MySqlDbType.UInt32, par.TranNo);
				// The lock key is "LNB" plus a 2-digit type and a 5-digit station; type 3 at
				// station 12 gives "LNB0300012". NewTranNo uses the same key, so both actions
				// serialize on it.
				var cTranNo = TUtil.LockStr.UpgradeableReadLock(
					$"LNB{par.TranType.ToString().PadLeft(2, '0')}{par.StationId.ToString().PadLeft(5, '0')}", cLock =>
				{
					// With a station column, the existence test also requires the row to belong to
					// this station.
					var cNoStationCond = par.StationField.Length == 0 ? string.Empty : string.Format(
						" AND @stationId={0}", par.StationField);
					// A requested number that already exists returns 0, which turns into an
					// InfoResult below.
					if (Conn.ExecScalar($"SELECT id FROM {par.TranTable} WHERE {par.TranField}=@TranNo" +
						cNoStationCond, cParTranNo, cParStationId) != null)
						return (uint)0;

					// Upgrades to a write lock before inserting, so the check and the insert
					// happen under the same key.
					using (cLock.WriteLock())
					{
						var cNoStation = par.StationField.Length == 0 ? string.Empty : ", " + par.StationField + "=@stationId";
						// USRID is written only when a station column is given.
						var cNoUser = par.StationField.Length == 0 ? string.Empty : ", USRID=@user";
						Conn.ExecNonQuery($"INSERT INTO {par.TranTable} SET TranNo=@TranNo{cNoStation}{cNoUser}", out long cLastId, out _,
							cParTranNo, cParStationId, cParUser);
						// Returns the new row's id, not the transaction number; NewTranNo returns
						// the number instead.
						return (uint)cLastId;
					}
				});
				if (cTranNo == 0) return new InfoResult(string.Format("丢 Exists {0}.", par.TranNo));

				return Ok(JSON.Serialize(cTranNo));
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.NewTranNo
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("newtranno")]
		public async Task<IHttpActionResult> NewTranNo ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestNewTranNo>(Request);
				var cParType = TConnection.Parameter("@type", MySqlDbType.UByte, par.TranType);
				var cParStationId = TConnection.Parameter("@stationId", MySqlDbType.UInt16, par.StationId);
				var cParUser = TConnection.Parameter("@user", MySqlDbType.UInt16, par.User);
				// Reused twice: first holding the user's last number for the +1 test, then holding
				// the number to insert.
				var cParInc = TConnection.Parameter("@inc", MySqlDbType.UInt32, 0);
				uint cTranNo = TUtil.LockStr.UpgradeableReadLock(
					$"LNB{par.TranType.ToString().PadLeft(2, '0')}{par.StationId.ToString().PadLeft(5, '0')}", cLock =>
				{
					// Adds the station filter when a station column is given.
					var cNoStationCond = par.StationField.Length == 0 ? string.Empty : $" AND @stationId={par.StationField}";

					object o;

					// Finds the highest number of this type that this user has already taken.
					if ((o = Conn.ExecScalar($"SELECT TranNo FROM {par.TranTable} " +
						$"WHERE tType=@type{cNoStationCond} AND USRID=@user ORDER BY TranNo DESC LIMIT 1", 
						cParType, cParStationId, cParUser)) != null)
					{
						var cRet = TConvert.ToUInt(o);
						cParInc.Value = cRet;

						// If no row in the table holds the next number, which is tested with the
						// station filter but not the type, the user's last number is returned
						// again without inserting. Example: last 57 and no 58 gives 57.
						if ((o = Conn.ExecScalar($"SELECT 1 FROM {par.TranTable} WHERE TranNo=@inc+1 " +
							cNoStationCond, cParInc, cParStationId)) == null)
							return cRet;
					}

					// Otherwise a new number is reserved under the write lock.
					using (cLock.WriteLock())
					{
						// The next number is the highest of this type across all users plus one; a
						// MAX of 60 gives 61.
						uint cTranNoNext = TConvert.ToUInt(Conn.ExecScalar($"SELECT MAX(TranNo) FROM {par.TranTable} WHERE tType=@type{cNoStationCond}",
							cParType, cParStationId)) + 1;
						var cNoStation = par.StationField.Length == 0 ? string.Empty : ", " + par.StationField + "=@stationId";
						var cNoUser = par.StationField.Length == 0 ? string.Empty : ", USRID=@user";

						// The reserved number is inserted as a row so later calls see it in MAX.
						cParInc.Value = cTranNoNext;
						Conn.ExecNonQuery($"INSERT INTO {par.TranTable} SET tType=@type{cNoStation}{cNoUser}, TranNo=@inc", cParType, cParStationId, cParUser, cParInc);
						return cTranNoNext;
					}
				});
				return Ok(JSON.Serialize(cTranNo));
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.TranExist
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("tranexist")]
		public async Task<IHttpActionResult> TranExist ()
		{
			try
			{
				// Uses the same "table" or "table.column" list format as DeleteRecord, but a bare
				// entry defaults to Field.
				var par = await TWebUtil.RequestJson<RequestTranExist>(Request);
				var cParId = TConnection.Parameter("@id", MySqlDbType.UInt32, par.Id);
				foreach (var cItem in par.TranTables.Split(','))
				{
					var cSplit = cItem.Split('.');
					var cField = cSplit.Length == 1 ? par.Field : cSplit[1];

					// Returns the first table that references Id, or null when none do.
					if (Conn.ExecScalar($"SELECT id FROM {Program.QuoteName(cSplit[0])} WHERE {Program.QuoteName(cField)}=@id {par.Cond} LIMIT 1", cParId) != null)
						return Ok(JSON.Serialize(cSplit[0]));
				}

				return Ok<object>(null);
			}
			catch(Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.Query
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("query")]
		public async Task<IHttpActionResult> Query ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestQuery>(Request);
				// The decrypted client SQL runs as is, and every row comes back as a string array.
				var cSql = TSecurity.DecryptXpr(par.Sql);
				var cPars = TWebUtil.GetPars(par.Pars);

				var cRows = new List<string[]>();
				using (new PooledReader(Conn, out var cReader, cSql, cPars))
				{
					TSql.ReadAll(cReader, cRows);
				}
				return TWebUtil.OkJson(cRows);
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.QueryProgress
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("queryprogress")]
		public async Task<IHttpActionResult> QueryProgress ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestQueryProgress>(Request);
				var cSql = TSecurity.DecryptXpr(par.Sql);
				var cPars = TWebUtil.GetPars(par.Pars);
				// Starts a progress entry under the client's id; the progress action reads it
				// while rows are read.
				TWebUtil.InitProgress(par.ProgressId, 0, 0);

				using (new PooledReader(Conn, out var cReader, cSql, cPars))
				{
					var cFldCount = cReader.FieldCount;
					var cRows = new List<string[]>();
					uint cNoOfRows = 0;
					while (cReader.Read())
					{
						// Progress is updated every 1000 rows, so a poll sees 1000, 2000 and so
						// on, not every row.
						if (++cNoOfRows % 1000 == 0)
						{
							TWebUtil.SetProgress(par.ProgressId, cNoOfRows);
						}
						cRows.Add(TSql.ReadRow(cReader, cFldCount));
					}
					// The entry is closed after the last row, before the JSON reply is built.
					TWebUtil.CloseProgress(par.ProgressId);
					return TWebUtil.OkJson(cRows);
				}
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.Queries
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("queries")]
		public async Task<IHttpActionResult> Queries ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestQuery>(Request);
				// Splits the decrypted text on ';' and runs each piece with the same parameter
				// set.
				var cSql = TSecurity.DecryptXpr(par.Sql).Split(';');
				var cPars = TWebUtil.GetPars(par.Pars);
				var cResult = new List<List<string[]>>();
				foreach (var sql in cSql)
				{
					using (new PooledReader(Conn, out var cReader, sql, cPars))
					{
						var cRows = new List<string[]>();
						TSql.ReadAll(cReader, cRows);
						cResult.Add(cRows);
					}
				}
				// One row list per statement, in the order they ran.
				return Ok(JSON.Serialize(cResult));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.QueryRow
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("queryrow")]
		public async Task<IHttpActionResult> QueryRow ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestQuery>(Request);
				var cSql = TSecurity.DecryptXpr(par.Sql);
				var cPars = TWebUtil.GetPars(par.Pars);
				using (new PooledReader(Conn, out var cReader, cSql, cPars))
				{
					// Only the first row is read; no row serializes as JSON null.
					var cRet = cReader.Read() ? TSql.ReadRow(cReader, cReader.FieldCount) : null;

					return Ok(JSON.Serialize(cRet));
				}
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.QueryCol
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("querycol")]
		public async Task<IHttpActionResult> QueryCol ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestQuery>(Request);
				var cSql = TSecurity.DecryptXpr(par.Sql);
				var cPars = TWebUtil.GetPars(par.Pars);
				using (new PooledReader(Conn, out var cReader, cSql, cPars))
				{
					// Collects the first column of every row as text.
					var cRows = new List<string>();
					while (cReader.Read()) cRows.Add(cReader[0].ToString());
					return Ok(JSON.Serialize(cRows));
				}
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.QueryScalar
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("queryscalar")]
		public async Task<IHttpActionResult> QueryScalar()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestQuery>(Request);
				var cSql = TSecurity.DecryptXpr(par.Sql);
				var cPars = TWebUtil.GetPars(par.Pars);
				var cRet = Conn.ExecScalar(cSql, cPars);
				// A null scalar gives a null body; any other value is sent as its ToString text.
				return cRet == null ? Ok<object>(null) : Ok(JSON.Serialize(cRet.ToString()));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.IdFromField
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("idfromfld")]
		public async Task<IHttpActionResult> IdFromField ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestIdFromField>(Request);
				var cRet = Conn.ExecScalar(
					$"SELECT id FROM {Program.QuoteName(par.TableName)} WHERE {Program.QuoteName(par.Field)}=@value",
					TConnection.Parameter("@value", MySqlDbType.VarChar, par.Value));

				// No matching row gives 0.
				return TWebUtil.OkJson(cRet == null ? 0 : Convert.ToUInt32(cRet));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.FieldFromId
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("fldfromid")]
		public async Task<IHttpActionResult> FieldFromId ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestFieldFromId>(Request);
				var cRet = Conn.ExecScalar(
					$"SELECT {Program.QuoteName(par.Field)} FROM {Program.QuoteName(par.TableName)} WHERE id=@id",
					TConnection.Parameter("@id", MySqlDbType.UInt32, par.Id));

				// No matching row gives an empty string.
				return TWebUtil.OkJson(cRet == null ? string.Empty : cRet.ToString());
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.FieldsFromId
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("fldsfromid")]
		public async Task<IHttpActionResult> FieldsFromId ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestFieldsFromId>(Request);
				var cPar = TConnection.Parameter("@id", MySqlDbType.UInt32, par.Id);
				using (new PooledReader(Conn, out var cReader, $"SELECT {Program.QuoteNames(par.Fields)} " +
					$"FROM {Program.QuoteName(par.TableName)} WHERE id=@id", cPar))
				{
					return TWebUtil.OkJson(cReader.Read() ? TSql.ReadRow(cReader, cReader.FieldCount) : null);
				}
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.CheckExist
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("checkexist")]
		public async Task<IHttpActionResult> CheckExist ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestIdCheckExist>(Request);
				// Cond is the whole WHERE expression; the reply is 1 if any row matches and 0 if
				// not.
				var cRet = Conn.ExecScalar(
					$"SELECT id FROM {Program.QuoteName(par.Table)} WHERE {par.Cond} LIMIT 1");

				return TWebUtil.OkJson(cRet == null ? 0 : 1);
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.IdName
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("idname")]
		public async Task<IHttpActionResult> IdName ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestIdName>(Request);

				var cPar = TConnection.Parameter(@"name", MySqlDbType.VarChar, par.Name);
				// Casing true adds BINARY, which makes MySQL compare the name case-sensitively.
				var cId = Conn.ExecScalar(
					$"SELECT id FROM {par.TableName} WHERE name={(par.Casing ? "BINARY " : string.Empty)}@name", cPar);
				// An existing name returns its id; otherwise a row is inserted.
				if (cId != null) return Ok(JSON.Serialize(Convert.ToUInt32(cId)));

				if (par.AutoCode)
				{
					// The code comes from TSql.UniqueCode with the acronym of the name; the name
					// parameter is reused in the INSERT.
					var cCode = TSql.UniqueCode(Conn, par.TableName, TString.Acronym(par.Name));
					Conn.ExecNonQuery($"INSERT INTO {par.TableName} SET code=@code, name=@name",
						out var cNewId, out _, TConnection.Parameter("@code", MySqlDbType.VarChar, cCode), cPar);
					return Ok(JSON.Serialize((uint)cNewId));
				}
				else
				{
					Conn.ExecNonQuery($@"INSERT INTO {par.TableName} SET name=@name",
						out var cNewId, out _, cPar);
					return Ok(JSON.Serialize((uint)cNewId));
				}
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.NonQuery
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("nonquery")]
		public async Task<IHttpActionResult> NonQuery ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestNonQuery>(Request);
				var cSql = TSecurity.DecryptXpr(par.Sql);
				// ExecPar -1 binds every parameter; otherwise only the first ExecPar. Zero leaves
				// cPars null.
				var cExecPars = par.ExecPar == -1 ? par.Pars.Length : par.ExecPar;
				MySqlParameter[] cPars = null;
				if (cExecPars > 0)
				{
					cPars = new MySqlParameter[cExecPars];
					for (int i = 0; i < cExecPars; i++)
					{
						var cType = par.Pars[i].Type;
						cPars[i] = TConnection.Parameter(
							par.Pars[i].Name, TWebUtil.SqlDataTypes[cType],
							TWebUtil.ParamValue[cType].Invoke(par.Pars[i].Value));
					}
				}
				// Runs each ';'-terminated statement separately. For "A;B;C", A and B run in the
				// loop and C is left for the final call.
				if (par.Multiple != 0)
				{
					do
					{
						int cUpto = cSql.IndexOf(';');
						if (cUpto == -1) break;
						Conn.ExecNonQuery(cSql.Substring(0, cUpto), cPars);
						cSql = cSql.Substring(cUpto + 1);
					} while (true);
				}
				// Only this last statement supplies the returned last id and row count.
				Conn.ExecNonQuery(cSql, out var cLastId, out var cRowsAffected, cPars);
				if (par.ExecAfter != 0) Program.ExecAfter[par.ExecAfter](Conn, par.Pars, par.ExecPar, SqlTranType.Execute, (uint)cLastId);
				// Activity is logged only when UserId is nonzero. A nonzero last id is put before
				// ActInfo, as " <id>".
				if (par.UserId != 0) Program.UserAct(Conn, par.UserId, par.UserType, par.ActForm, (byte)SqlTranType.Execute, 0,
					(cLastId == 0 ? string.Empty : (" " + cLastId.ToString())) + par.ActInfo);

				// Reply is [lastId, rowsAffected].
				return Ok(JSON.Serialize(new []{cLastId, cRowsAffected}));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.UploadFile
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("uploadfile")]
		public async Task<IHttpActionResult> UploadFile ()
		{
			// Stays 0 until the form names an upload id; the catch uses it to decide where the
			// error goes.
			var cUploadId = 0;
			// Uploaded parts are saved under TApp.TempDir, and hooks get each part's local file
			// name.
			var streamProvider = new MultipartFormDataStreamProvider(TApp.TempDir);
			try
			{
				if (!Request.Content.IsMimeMultipartContent())
					throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);

				await Request.Content.ReadAsMultipartAsync(streamProvider);
				// Every path through the loop body ends in break, so at most the first uploaded
				// file is processed.
				foreach (var cFile in streamProvider.FileData)
				{
					NameValueCollection cPars = streamProvider.FormData;
					if (cPars.Count == 0) break;
					// Convert.ToInt32 of a missing field gives 0, so a form without uploadId
					// stores its result under key 0.
					cUploadId = Convert.ToInt32(cPars.Get("uploadId"));
					var cExecAfter = Convert.ToInt32(cPars.Get("execAfter"));

					// The hook's result is stored as text for the client to collect later through
					// uploadresult.
					_uploadResults[cUploadId] = Program.ExecAfterUpload[cExecAfter](Conn, cFile.LocalFileName, cPars).ToString();
					
					// rowIdx is optional. When it is present, rowId and parentIdx must also parse,
					// or the catch records an error.
					var cRowIdx = cPars.Get("rowIdx");
					if (cRowIdx == null) break;
					
					var cRowId = uint.Parse(cPars.Get("rowId"));
					var cRowIndex = int.Parse(cRowIdx);
					// Table_None means no cached row to evict for this upload.
					if (cRowIndex != (int)Lookup.Table_None) TLookup.DeleteRow((TableIndex)cRowIndex, cRowId);
					var cParentIdx = int.Parse(cPars.Get("parentIdx"));
					// Table_None as parent index ends processing; otherwise the parent's cached
					// row is evicted too.
					if (cParentIdx == (int)Lookup.Table_None) break;
					var cParentId = uint.Parse(cPars.Get("parentId"));
					TLookup.DeleteRow((TableIndex)cParentIdx, cParentId);
					
					break;
				}

				return Ok<object>(null);
			}
			catch (Exception ex)
			{
				// The error text is saved for uploadresult with the inner message and, in debug
				// builds, the stack trace with CRLF turned into LF.
				if (cUploadId != 0)
					_uploadResults[cUploadId] = "丢" + ex.Message + 
						(ex.InnerException == null ? string.Empty : "\r\n" + ex.InnerException.Message) + 
						(TApp.IsDebug ? "\n" + ex.StackTrace.Replace("\r\n", "\n") : string.Empty);
				// With an upload id the HTTP error is empty, because the detail waits in
				// _uploadResults.
				return cUploadId != 0 ? new ErrorResult(string.Empty) : new ErrorResult(ex);
			}
		}
		// TableController.UploadResult
		//------------------------------------------------------------------------

		[HttpPost, Route("uploadresult")]
		public async Task<IHttpActionResult> UploadResult ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<int>(Request);
				// An unknown or already collected id gives an empty string.
				if (!_uploadResults.TryRemove(par, out var cRet)) cRet = string.Empty;
				return Ok(JSON.Serialize(cRet));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.RetrieveFile
		//------------------------------------------------------------------------

		[HttpPost, Route("retrievefile")]
		public async Task<IHttpActionResult> RetrieveFile ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestRetrieveFile>(Request);
				// TFile.RetrieveFile supplies the path; only its file name part is sent back.
				var cFilePath = TFile.RetrieveFile(Conn, 
					par.SaveFolder, par.Database, par.ImageTable, par.ImageId, par.FileName);

				return Ok(JSON.Serialize(Path.GetFileName(cFilePath)));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.DownloadFile
		//------------------------------------------------------------------------

		[HttpPost, Route("downloadfile")]
		public async Task<IHttpActionResult> DownloadFile ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestRetrieveFile>(Request);
				var cFilePath = TFile.RetrieveFile(Conn, 
					par.SaveFolder, par.Database, par.ImageTable, par.ImageId, par.FileName);
				// An empty path from RetrieveFile gives a null body.
				if (cFilePath.Length == 0) return Ok<object>(null);

				var cFileData = File.ReadAllBytes(cFilePath);
				var cImageSize = TFile.ImageSize(cFileData);
				// Reply is [width, height, base64 file content], with sizes read from the image
				// data by TFile.ImageSize.
				return Ok(new [] {cImageSize.Width.ToString(), cImageSize.Height.ToString(),
					Base64Encoder.ToBase64String(cFileData)});
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.Progress
		//------------------------------------------------------------------------

		[HttpPost, Route("progress")]
		public async Task<IHttpActionResult> Progress ()
		{
			try
			{
				var cStr = await Request.Content.ReadAsStringAsync();
				// The raw body text is the progress id. A missing entry gives "-1", otherwise
				// "index/maxIndex".
				var cRet = TWebUtil.GetProgress(int.Parse(cStr));
				return Ok(cRet == null ? "-1" : (cRet.Index.ToString() + "/" + cRet.MaxIndex.ToString()));
			}
			catch (Exception ex) { return new ErrorResult(ex); }
		}

		// TableController.MarkValue
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("markvalue")]
		public async Task<IHttpActionResult> MarkValue ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestMarkValue>(Request);
				// @false holds the row id; its Value is reassigned for each id, and the same
				// parameter array is reused for every UPDATE.
				var cParFalse = TConnection.Parameter("@false", MySqlDbType.UInt32, 0);
				var cParValue = TConnection.Parameter("@value", MySqlDbType.UByte, par.Value);
				var cParUser = TConnection.Parameter("@user", MySqlDbType.UInt16, par.User);
				var cPars = new [] {cParFalse, cParValue, cParUser};
				var cSql = $"UPDATE {par.TableName} SET {par.Field}=@value,{par.UserField}=@user " +
					$"WHERE id=@false";
				// ExecAction supplies one command, and all rows are updated through it.
				Conn.ExecAction(cModify => { foreach (var cId in par.IdArr)
				{
					cParFalse.Value = cId;
					TConnection.NewNonQuery(cModify, cSql, cPars);
				} });

				return Ok<object>(null);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.MarkDateMin
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("marktime")]
		public async Task<IHttpActionResult> MarkDateMin ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestMarkTime>(Request);
				// Taken once, so every checked item gets the same time stamp.
				var cTime = TConvert.ToDateMin(DateTime.Now);

				var cParFalse = TConnection.Parameter("@false", MySqlDbType.UInt32, 0);
				var cParChecked = TConnection.Parameter("@checked", MySqlDbType.Int32, 0);
				var cParUser = TConnection.Parameter("@user", MySqlDbType.UInt16, par.User);
				var cPars = new [] {cParFalse, cParChecked, cParUser};

				var cSql = $"UPDATE {par.TableName} SET {par.Field}=@checked," +
					$" {par.UserField}=@user WHERE id=@false";
				Conn.ExecAction(cModify => { foreach (var cId in par.Items)
				{
					cParFalse.Value = cId.Id;
					// Checked 1 writes the stamp; any other value clears the field to 0.
					cParChecked.Value = cId.Checked == 1 ? cTime : 0;
					TConnection.NewNonQuery(cModify, cSql, cPars);
				} });

				// The message counts every item sent, whatever its Checked value.
				return Ok(JSON.Serialize(par.Items.Length + " item(s) saved."));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.CountSubAccts
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("countsubaccts")]
		public async Task<IHttpActionResult> CountSubAccts()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestCountSubAccts>(Request);
				// Parent 0 answers 0 without a query.
				if (par.Parent == 0)
				{
					return Ok(JSON.Serialize(0));
				}
				else
				{
					// Parent is bound as UInt16, matching the ushort field.
					var cCnt = Conn.ExecScalar($"SELECT COUNT(id) AS cnt FROM {Program.QuoteName(par.TableName)} WHERE parentid=@id",
						TConnection.Parameter("@id", MySqlDbType.UInt16, par.Parent));
					return Ok(JSON.Serialize(Convert.ToInt32(cCnt)));
				}
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.SaveSignatories
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("savesignatories")]
		public async Task<IHttpActionResult> SaveSignatories ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestSaveSignatories>(Request);
				var cParUserId = TConnection.Parameter("@userId", MySqlDbType.UInt32, par.UserId);
				var cParUserType = TConnection.Parameter("@userType", MySqlDbType.UByte, par.UserType);
				var cParActForm = TConnection.Parameter("@actForm", MySqlDbType.UByte, par.ActForm);

				var cParSigNo = TConnection.Parameter("@no", MySqlDbType.UByte, 0);
				var cParName = TConnection.Parameter("@name", MySqlDbType.VarChar, string.Empty);
				var cParPosition = TConnection.Parameter("@position", MySqlDbType.VarChar, string.Empty);
				var cParHeading = TConnection.Parameter("@heading", MySqlDbType.VarChar, string.Empty);
				var cParWidth = TConnection.Parameter("@width", MySqlDbType.UInt16, 0);
				// Widths are parsed before the DELETE, so bad width text throws before any
				// existing signatories are removed.
				var cWidths = Array.ConvertAll(par.Data, cRow => ushort.Parse(cRow[3]));

				// Saving replaces the whole set for this user, user type and form.
				Conn.ExecNonQuery("DELETE FROM SETUPSIGNATORIES WHERE (usrid=@userId AND usrtype=@userType AND actform=@actForm)",
					cParUserId, cParUserType, cParActForm);

				var cData = par.Data;
				Conn.ExecAction(cModify => { for (int i = 0; i < cData.Length; i++)
				{
					// Each row's index becomes its pageno, which GetSignatories orders by.
					cParSigNo.Value = i;
					cParName.Value = cData[i][0];
					cParPosition.Value = cData[i][1];
					cParHeading.Value = cData[i][2];
					cParWidth.Value = cWidths[i];
						
					TConnection.NewNonQuery(cModify, "INSERT INTO SETUPSIGNATORIES SET " +
						"usrid=@userId,usrtype=@userType,actform=@actForm,pageno=@no,name=@name,position=@position,heading=@heading,width=@width",
						cParUserId, cParUserType, cParActForm,
						cParSigNo, cParName, cParPosition, cParHeading, cParWidth);
				} });

				return Ok<object>(null);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		/// <summary>
		/// One signatory row as GetSignatories returns it.
		/// </summary>
		public struct NoNamePosition
		{
			public byte No;
			public string Name;
			public string Position;
			public string Heading;
			public ushort Width;
		}

		// TableController.GetSignatories
		//------------------------------------------------------------------------

		[HttpPost, Route("getsignatories")]
		public async Task<IHttpActionResult> GetSignatories ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestGetSignatories>(Request);
				var cParUserId = TConnection.Parameter("@userId", MySqlDbType.UInt32, par.UserId);
				var cParUserType = TConnection.Parameter("@userType", MySqlDbType.UByte, par.UserType);
				var cParActForm = TConnection.Parameter("@actForm", MySqlDbType.UByte, par.ActForm);

				var cRows = new List<NoNamePosition>();
				// Rows come back in pageno order, which is the order they were saved.
				using (new PooledReader(Conn, out var cReader, "SELECT pageno, name, position, heading, width FROM setupsignatories WHERE (usrid=@userId AND usrtype=@userType AND actform" +
					"=@actForm) ORDER BY pageno", cParUserId, cParUserType, cParActForm))
				{
					while (cReader.Read())
					{
						cRows.Add(new NoNamePosition { No = cReader.GetByte(0), Name = cReader.GetString(1), Position = cReader.GetString(2), Heading = cReader.GetString(3),
							Width = cReader.GetUInt16(4) });
					}
				}

				return Ok(JSON.Serialize(cRows));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.NewCode
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("newcode")]
		public async Task<IHttpActionResult> NewCode ()
		{
			try
			{
				var par = await TWebUtil.RequestJson<RequestNewCode>(Request);
				var cPrefix = par.Prefix;
				// LIKE with prefix% plus the exact length keeps codes of other lengths out of the
				// maximum. With prefix "INV" and 4 digits, only 7-character codes starting with
				// INV count.
				var cParPrefix = TConnection.Parameter("@prefix", MySqlDbType.VarChar, cPrefix + '%');
				var cSel = $"SELECT code FROM {Program.QuoteName(par.TableName)} WHERE code LIKE @prefix {par.Cond} " +
					$"AND LENGTH(code)={(cPrefix.Length + par.Digits).ToString()} ORDER BY code DESC LIMIT 1";
				var cRet = Conn.ExecScalar(cSel, cParPrefix);
				// The digits after the prefix give the last number: "INV0042" gives 42, and no
				// match gives 0.
				var cNo = cRet == null ? 0 : TConvert.ToUInt(cRet.ToString().Substring(cPrefix.Length));

				var cParCode = TConnection.Parameter("@Code", MySqlDbType.VarChar, string.Empty);
				var cCode = string.Empty;
				Conn.ExecAction(modify =>
				{ do {
					// Increments and pads until a code is free under Cond: 42 gives "INV0043", and
					// a taken INV0043 moves on to "INV0044".
					cCode = cPrefix + (++cNo).ToString().PadLeft(par.Digits, '0');
					cParCode.Value = cCode;
				} while (TConnection.NewScalar(modify, "SELECT id FROM " + Program.QuoteName(par.TableName) + " WHERE code=@Code " + par.Cond, cParCode) != null); });
				
				return Ok(JSON.Serialize(cCode));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		// TableController.DbCheckRepair
		//------------------------------------------------------------------------

		[BasicAuthenticationFilter]
		[HttpPost, Route("dbcheckrepair")]
		public async Task<IHttpActionResult> DbCheckRepair ()
		{
			try
			{
				// Runs at most once per eight hours; calls inside that window return OK null
				// without reading the body.
				if (_lastChecked.AddHours(8) > DateTime.Now) return TWebUtil.OkNull();

				// The time is recorded before the check runs, so a failed check still starts the
				// eight-hour wait.
				_lastChecked = DateTime.Now;
				// The body text names the tables handed to TSql.CheckRepairTables.
				var cTables = await TWebUtil.RequestString(Request);
				return TWebUtil.OkJson(TSql.CheckRepairTables(Conn, cTables));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}
	}
}
