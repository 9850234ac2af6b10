/*
 * Serves a SignalR hub where each client call arrives as one encrypted, comma-separated command
 * string that ExecCmd decrypts, splits and hands to a background task. ExecInternal then picks a
 * handler by the first field. Each handler parses its fields, runs queries or stored procedures
 * through the single static TConnection, and replies to the caller through the client-side
 * response method with a fresh id from NewCommandId. Replies are XOR-encrypted text, Base64 JSON,
 * or a prefixed status string from notify, error or refuse. Hub instances are created per call, so
 * the counter, the connection and the user map are the only state they share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jil;
using Microsoft.AspNet.SignalR;
using MySqlConnector;
using TLibs;

namespace SyriVel
{
    public class WebSyriVelHub : Hub
    {
        /// <summary>
        /// Last id handed out by NewCommandId, shared by every connection; count_lock guards each
        /// update.
        /// </summary>
        static volatile uint count_req = 0;
        static readonly object count_lock = new object();
        /// <summary>
        /// One connection object used by all handlers, including those running concurrently on pool
        /// threads started by ExecCmd.
        /// </summary>
        static TConnection db = new TConnection();
        /// <summary>
        /// Maps a connection id to a user id so OnDisconnected can drop that connection from its
        /// "user-N" group.
        /// </summary>
        static ConcurrentDictionary<string, ushort> users = new ConcurrentDictionary<string, ushort>();

        /// <summary>
        /// Sends a new connection the database name, then the server clock in ticks, then the
        /// "connected" tab value, in that order.
        /// </summary>
        public override Task OnConnected()
        {
            Clients.Caller.response(NewCommandId(), "database: " + TApp.Database);
            Clients.Caller.response(NewCommandId(), string.Empty + DateTime.Now.Ticks);
            item_tab("connected");
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            // A connection that was never recorded here is skipped, so no group removal is
            // attempted for it.
            if (users.TryRemove(Context.ConnectionId, out ushort userId))
            {
                Groups.Remove(Context.ConnectionId, "user-" + userId);
            }
            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Returns ids from 1 up to uint.MaxValue and then wraps back to 1, so 0 is never issued.
        /// For example, at uint.MaxValue the modulo gives 0 and the next id is 1.
        /// </summary>
        static uint NewCommandId()
        {
            lock (count_lock)
            {
                count_req = (count_req % uint.MaxValue) + 1;
                return count_req;
            }
        }

        /// <summary>
        /// Joins the outer and inner messages with no separator, adds the stack trace only in debug
        /// builds, writes the text to the log and returns it for the client.
        /// </summary>
        static string ReportException(Exception e)
        {
            string result = e.Message + (e.InnerException == null ? string.Empty : e.InnerException.Message) + (TApp.IsDebug ? "\r\n" + e.StackTrace : string.Empty);
            TFile.WriteLog(result);
            return result;
        }

        public static void AfterInitialize()
        {

        }

        /// <summary>
        /// The payload is decrypted with key 64 and split on commas, so no single field can itself
        /// contain a comma. The handler runs on a pool thread, and the hub method returns before
        /// any reply is sent.
        /// </summary>
        public void ExecCmd(string data)
        {
            string[] adata = TSecurity.DecryptXOR(data, 64).Split(',');
            Task.Run(() =>
            {
                ExecInternal(adata);
            });
        }

        /// <summary>
        /// Field 0 is the command name. A name that matches no case produces no reply at all.
        /// </summary>
        void ExecInternal(string[] adata)
        {
            string cmd = adata[0];
            switch (cmd)
            {
                case "favorites": Favorites(adata); break;
                case "item-categories": item_categories(adata); break;
                case "group": GroupItems(adata); break;
                case "sub-unit-items": sub_unit_items(adata); break;
                case "item-list": item_list(adata); break;
                case "item-qty": item_qty(adata); break;
                case "delete-bill": delete_bill(adata); break;
                case "item":
                case "item-code": item(adata); break;
                case "search-like": SearchLike(adata); break;
                case "check-user": check_user(adata); break;
                case "pulse": Clients.Caller.response(NewCommandId(), "pulse-" + DateTime.Now.Ticks); break;
                case "log": log(adata); break;
                case "new-pass": new_pass(adata); break;
            }
        }

        /// <summary>
        /// One item row sent to the client as JSON; Unit is left empty when the query returns no
        /// unit column.
        /// </summary>
        public struct ItemRec
        {
            public ushort Id;
            public string Code, Name, Unit;
        }

        /// <summary>
        /// One search hit; Extra holds every column after the first three, in query order and
        /// converted to text.
        /// </summary>
        public struct SearchRec
        {
            public uint Id;
            public string Code, Name;
            public string[] Extra;
        }

        /// <summary>
        /// The three reply helpers differ only in their prefix, which lets the client tell an
        /// informational message, an exception report and a refusal apart.
        /// </summary>
        void notify(string v)
        {
            Clients.Caller.response(NewCommandId(), "msg" + v);
        }

        void error(Exception e)
        {
            Clients.Caller.response(NewCommandId(), "bar" + ReportException(e));
        }

        void refuse(string v)
        {
            Clients.Caller.response(NewCommandId(), "baz" + v);
        }

        /// <summary>
        /// The argument becomes part of a column name: "connected" reads column Tabconnected from
        /// the first row of tblGlobal. The reply is "tab;&lt;arg&gt;;&lt;value&gt;".
        /// </summary>
        void item_tab(string itemId)
        {
            try
            {
                string result = Convert.ToString(db.ExecScalar("select Tab" + itemId + " from tblGlobal limit 1"));
                Clients.Caller.response(NewCommandId(), TSecurity.EncryptXOR("tab;" + itemId + ";" + result, 64));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// Field 1 picks the procedure spLog&lt;kind&gt; and field 2 is passed as its only
        /// parameter.
        /// </summary>
        void log(string[] data)
        {
            string kind = data[1];
            string logData = data[2];
            try
            {
                // Only letters, digits and underscores may reach the concatenated procedure name.
                // Anything else throws, and the exception is reported to the caller through error.
                if (!Regex.IsMatch(kind, "^[A-Za-z0-9_]+$"))
                    throw new ArgumentException("kind");
                db.ExecNonQuery("call spLog" + kind + "(@ppData)", TConnection.Parameter("@ppData", MySqlDbType.VarChar, logData));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// The user name is read from field 3. A reply is sent only when the user is unknown or
        /// inactive; an active user gets no message.
        /// </summary>
        void check_user(string[] data)
        {
            string userName = data[3];
            try
            {
                using (new PooledReader(db, out MySqlDataReader reader, "select UserId, Active from tblUser where UserName = @UserName", TConnection.Parameter("@UserName", MySqlDbType.String, userName)))
                {
                    if (reader.Read())
                    {
                        reader.GetUInt16(0);
                        if (reader.GetByte(1) == 0)
                        {
                            notify(string.Format("inactive,{0}", userName));
                            return;
                        }
                    }
                    else
                    {
                        notify(string.Format("unknown,{0}", userName));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// Field 1 is the database number passed to spFavorites. Rows whose first column is null
        /// are skipped.
        /// </summary>
        void Favorites(string[] adata)
        {
            byte dbNo = byte.Parse(adata[1]);
            List<ItemRec> items = new List<ItemRec>();
            try
            {
                using (new PooledReader(db, out MySqlDataReader reader, "call spFavorites(@dbNo)", TConnection.Parameter("@dbNo", MySqlDbType.UByte, dbNo)))
                {
                    while (reader.Read())
                    {
                        if (reader[0] != DBNull.Value)
                        {
                            items.Add(new ItemRec()
                            {
                                Id = reader.GetUInt16(0),
                                Code = reader.GetString(1),
                                Name = reader.GetString(2),
                                Unit = reader.GetString(3)
                            });
                        }
                    }
                }
                // The list is sent as Base64-encoded JSON without the XOR step used by most other
                // replies.
                Clients.Caller.response(NewCommandId(), Base64Encoder.ToBase64(JSON.Serialize(items)));  //不需要加密
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// Every row returned by spItemCategories for the category byte in field 1 is added; this
        /// result set supplies no unit column.
        /// </summary>
        void item_categories(string[] data)
        {
            byte c1 = byte.Parse(data[1]);
            List<ItemRec> items = new List<ItemRec>();
            try
            {
                using (new PooledReader(db, out MySqlDataReader reader, "call spItemCategories(@C1)", TConnection.Parameter("@C1", MySqlDbType.UByte, c1)))
                {
                    while (reader.Read())
                    {
                        items.Add(new ItemRec()
                        {
                            Id = reader.GetUInt16(0),
                            Code = reader.GetString(1),
                            Name = reader.GetString(2),
                            Unit = string.Empty
                        });
                    }
                }
                Clients.Caller.response(NewCommandId(), Base64Encoder.ToBase64(JSON.Serialize(items)));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        void GroupItems(string[] adata)
        {
            byte c1 = byte.Parse(adata[1]), c2 = byte.Parse(adata[2]);
            List<ItemRec> items = new List<ItemRec>();
            try
            {
                using (new PooledReader(db, out MySqlDataReader reader, "spGroupItems", TConnection.Parameter("@g1", MySqlDbType.UByte, c1), TConnection.Parameter("@g2", MySqlDbType.UByte, c2)))
                {
                    while (reader.Read())
                    {
                        if (reader[0] != DBNull.Value)
                        {
                            items.Add(new ItemRec()
                            {
                                Id = reader.GetUInt16(0),
                                Code = reader.GetString(1),
                                Name = reader.GetString(2),
                                Unit = reader.GetString(3)
                            });
                        }
                    }
                }
                Clients.Caller.response(NewCommandId(), Base64Encoder.ToBase64(JSON.Serialize(items)));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        void sub_unit_items(string[] data)
        {
            // Convert.ToByte limits the value to 0–255 and throws outside that range, even though
            // the variable is a ushort.
            ushort subUnitId = Convert.ToByte(data[1]);
            StringBuilder result = new StringBuilder("{"), result2 = new StringBuilder("["), result3 = new StringBuilder("[");
            try
            {
                using (new PooledReader(db, out MySqlDataReader reader, "call spItemList(@ssi)",
                    TConnection.Parameter("@ssi", MySqlDbType.UByte, subUnitId)))
                {
                    // Each row adds one entry to each of three parallel builders: the byte id from
                    // column 0, the text of column 2, and Base64 of column 1. Entry i in each list
                    // comes from the same row.
                    while (reader.Read())
                    {
                        result.Append(",\"" + reader.GetByte(0).ToString());
                        result2.Append(",\"" + reader.GetString(2));
                        result3.Append(",\"" + Base64Encoder.ToBase64(reader.GetString(1)));
                    }
                    // The three builders are joined in a fixed order (ids, column 2 values, Base64
                    // values) before the whole string is encrypted.
                    result.Append(result2.ToString());
                    result.Append(result3.ToString());
                    Clients.Caller.response(NewCommandId(), TSecurity.EncryptXOR(result.ToString(), 64));
                }
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// Adds one item line to a bill. Fields 1–8 are sub-system, customer, bill number (0 means
        /// start a new bill), item id, quantity, VAT byte, a check flag and the amount the client
        /// offers. All are parsed before the try block.
        /// </summary>
        void item_list(string[] data)
        {
            byte subSys = byte.Parse(data[1]);
            ushort cusId = ushort.Parse(data[2]);
            uint shNo = uint.Parse(data[3]);
            ushort itemId = ushort.Parse(data[4]);
            short qty = short.Parse(data[5]);
            byte vatN = byte.Parse(data[6]);
            uint check = uint.Parse(data[7]);
            decimal amount = decimal.Parse(data[8]);
            // These two parameters are reused across several calls below, and the bill date is
            // always today's date as converted by TConvert.ToDateInt.
            MySqlParameter subSysParam = TConnection.Parameter("@SubSys", MySqlDbType.UByte, subSys);
            MySqlParameter dateParam = TConnection.Parameter("@ShDate", MySqlDbType.Int32, TConvert.ToDateInt(DateTime.Now));
            try
            {
                // The order of pm matters: pm[0] is later replaced by the new bill number, and
                // pm[3] and pm[4] receive the database price and discount.
                MySqlParameter[] pm = new MySqlParameter[] {
                    TConnection.Parameter("@ShNo", MySqlDbType.UInt32, shNo),
                    TConnection.Parameter("@ItemId", MySqlDbType.UInt16, itemId),
                    TConnection.Parameter("@Qty", MySqlDbType.Int16, qty),
                    TConnection.Parameter("@Price", MySqlDbType.NewDecimal, 0),
                    TConnection.Parameter("@Dis", MySqlDbType.UByte, 0),
                    TConnection.Parameter("@Vat", MySqlDbType.UByte, vatN)
                };
                decimal price = 0;
                byte dis = 0;
                long lastId;
                int rows;
                // The price is looked up before any bill is created. An item with no price is
                // refused without ever creating an empty bill.
                using (new PooledReader(db, out MySqlDataReader reader, "call spItemPrice(@ItemId, @ShDate)", pm[1], dateParam))
                {
                    if (reader.Read())
                    {
                        // The saved price and discount come from the database, not from the
                        // client.
                        pm[3].Value = price = reader.GetDecimal(0);
                        pm[4].Value = dis = reader.GetByte(1);
                    }
                    else
                    {
                        refuse("no-price");
                        return;
                    }
                }
                uint nextNo = 0;
                if (shNo == 0)
                {
                    // The bill counter is advanced and then read inside a write lock keyed by 1,
                    // so concurrent callers in this process each read back the value their own
                    // advance produced.
                    nextNo = TUtil.LockInt.WriteLock<uint>(1, () =>
                    {
                        db.ExecNonQuery("call spNextSh(@SubSys)", subSysParam);
                        return Convert.ToUInt32(db.ExecScalar("select Sh107 from tblGlobal", subSysParam));
                    });
                    db.ExecNonQuery("call spSaveSh(@ShNo, @SubSys, @ShDate, @CusId)", out lastId, out rows,
                        TConnection.Parameter("@ShNo", MySqlDbType.UInt32, nextNo),
                        subSysParam,
                        dateParam,
                        TConnection.Parameter("@CusId", MySqlDbType.UInt16, cusId));
                    // The insert id of the new bill header becomes the bill number for the item
                    // row and for the reply.
                    pm[0].Value = shNo = (uint)lastId;
                }
                // The offered amount must cover the discounted total qty*price*(100-dis)/100,
                // unless check is 0. For example, qty 2, price 10 and discount 25 give 15, so an
                // amount of 15 passes and 14.99 is refused as low-amount.
                if (check == 0 || amount >= qty * price * (100 - dis) / 100)
                {
                    db.ExecNonQuery("call spSaveItems(@ShNo, @ItemId, @Qty, @Price, @Dis, @Vat)", out lastId, out rows, pm);
                    // The reply gives the bill number, the new sequence number (0 when an existing
                    // bill was extended), the item row's insert id, the item, the quantity and the
                    // applied price and discount.
                    Clients.Caller.response(NewCommandId(), TSecurity.EncryptXOR(string.Format("item-list,{0},{1},{2},{3},{4},{5},{6}", shNo, nextNo, lastId, itemId, qty, price, dis), 64));
                }
                else
                    refuse("low-amount");
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// Sets the quantity of one bill row, then reads it back with spGetItemQty. The reply
        /// carries the stored value rather than the requested one.
        /// </summary>
        void item_qty(string[] data)
        {
            uint rowId = uint.Parse(data[1]);
            short qty = short.Parse(data[2]);
            try
            {
                MySqlParameter[] pm = new MySqlParameter[] {
                    TConnection.Parameter("@RowId", MySqlDbType.UInt32, rowId),
                    TConnection.Parameter("@Qty", MySqlDbType.Int16, qty)
                };
                db.ExecNonQuery("call spItemQty(@RowId, @Qty)", pm);
                qty = Convert.ToInt16(db.ExecScalar("call spGetItemQty(@RowId)", pm[0]));
                Clients.Caller.response(NewCommandId(), TSecurity.EncryptXOR(string.Format("item-qty,{0},{1}", rowId, qty), 64));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// Deletes the bill through spDelBill and echoes the bill number in a "del-&lt;n&gt;;"
        /// reply.
        /// </summary>
        void delete_bill(string[] data)
        {
            uint shNo = uint.Parse(data[1]);
            try
            {
                db.ExecNonQuery("call spDelBill(@ShNo)", TConnection.Parameter("@ShNo", MySqlDbType.UInt32, shNo));
                Clients.Caller.response(NewCommandId(), TSecurity.EncryptXOR(string.Format("del-{0};", shNo), 64));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// Field 0 is "item" or "item-code" and is echoed back so the client can tell which lookup
        /// answered. Field 1 names the column to match and field 2 is the value.
        /// </summary>
        void item(string[] data)
        {
            string isu = data[0];
            string c1 = data[1];
            string v1 = data[2];
            try
            {
                // The column name is concatenated into the query, so it is limited to letters,
                // digits and underscores before use.
                if (!Regex.IsMatch(c1, "^[A-Za-z0-9_]+$"))
                    throw new ArgumentException("c1");
                ushort val1;
                string val2, val3;
                using (new PooledReader(db, out MySqlDataReader reader, "select ttlItemId, ttlItemCode, ttlItemName from ttlItem where " + c1.ToLower() + " = @p", TConnection.Parameter("@p", MySqlDbType.VarChar, v1)))
                {
                    if (reader.Read())
                    {
                        val1 = reader.GetUInt16(0);
                        val2 = reader.GetString(1);
                        val3 = reader.GetString(2);
                    }
                    else
                    {
                        // No matching row yields id 0 and empty code and name rather than an
                        // error.
                        val1 = 0;
                        val2 = val3 = string.Empty;
                    }
                }
                Clients.Caller.response(NewCommandId(), TSecurity.EncryptXOR(string.Format("{0},{1},{2},{3}", isu, val1, val2, val3), 64));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        // adata: [1] = base64 encoded SQL, [2] = the number of params, [3] = base64 encoded search words
        void SearchLike(string[] adata)
        {
            // The SQL text comes from the client in Base64, and paramCount is inserted where the
            // text has a {0} placeholder.
            string sql = Base64Encoder.FromBase64(adata[1]);
            string paramCount = adata[2];
            string searchWords = Base64Encoder.FromBase64(adata[3]);

            List<SearchRec> items = new List<SearchRec>();

            try
            {
                // Words are split on single spaces and wrapped in semicolons, so "red car" becomes
                // ";red;car;". Consecutive spaces produce empty entries such as ";red;;car;".
                string[] words = searchWords.Split(' ');
                string wordList = ";";
                for (int i = 0; i < words.Length; i++)
                {
                    wordList += words[i] + ";";
                }
                using (new PooledReader(db, out MySqlDataReader reader, string.Format(sql, paramCount), TConnection.Parameter("@p1", MySqlDbType.VarChar, wordList)))
                {
                    // The first three columns must be the id, code and name. Any further columns
                    // are copied as strings into Extra, and n is the same for every row.
                    int n = reader.FieldCount - 3;
                    while (reader.Read())
                    {
                        string[] extra = new string[n];
                        for (int i = 0; i < n; i++)
                        {
                            extra[i] = reader[i + 3].ToString();
                        }
                        items.Add(new SearchRec()
                        {
                            Id = reader.GetUInt32(0),
                            Code = reader.GetString(1),
                            Name = reader.GetString(2),
                            Extra = extra
                        });
                    }
                }
                Clients.Caller.response(NewCommandId(), Base64Encoder.ToBase64(JSON.Serialize(items)));
            }
            catch (Exception e)
            {
                error(e);
            }
        }

        /// <summary>
        /// The user id is taken from field 2. An eight-digit random password is generated, only its
        /// Hash256 value is stored, and the plain digits are returned to the caller encrypted.
        /// </summary>
        void new_pass(string[] data)
        {
            uint userId = TConvert.ToUInt(data[2]);
            string pass = TRandom.GetDigits(8);
            MySqlParameter[] pm = new MySqlParameter[]
            {
                TConnection.Parameter("@UserId", MySqlDbType.UInt32, userId),
                TConnection.Parameter("@Pass", MySqlDbType.String, TSecurity.Hash256(pass))
            };
            try
            {
                db.ExecNonQuery("update user set LoginPass = @Pass where UserId = @UserId", pm);
                Clients.Caller.response(NewCommandId(), TSecurity.EncryptXOR("new-pass," + pass, 64));
            }
            catch (Exception e)
            {
                error(e);
            }
        }
    }
}
