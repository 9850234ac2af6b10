/*
 * Data holder with public fields and no logic: Cc, Pp, a user-type byte, a table index, a
 * condition and settings text.
 */
using System.Linq;
using System.Net.Http;
using System.Web.WebSockets;
using Jil;
using TLibs;
using TWebApi;
using Tbs = SyriVel.Lookup;

namespace SyriVel
{
    public class RequestLoginData
    {
        public string Cc, Pp;
        public byte UserType;
        public int TableIndex;
        public string Cond;
        public string AppSettings;
    }

}
