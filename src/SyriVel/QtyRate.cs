/*
 * Holds a quantity and a rate as two public integer fields.
 */
using Jil;
using Newtonsoft.Json.Linq;
using TLibs;
using TWebApi;
using System.Net.Http;

namespace SyriVel
{
    public class QtyRate
    {
        public int Qty, Rate;

    }

}
