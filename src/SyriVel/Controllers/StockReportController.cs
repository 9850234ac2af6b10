/*
 * Builds a stock movement report for one office, or for all offices when Office is 0, as a JSON
 * list of string rows. StockReport stores the office and five query parameters in instance fields,
 * then runs the loaders in a fixed order: item descriptions, balances up to Start - 1, sums per
 * movement kind, the header row, and the sorted item rows with a totals line. The loaders share
 * the descriptions, totals and report collections, so the parameters must be set before any query
 * runs. Descriptions must also be loaded before FillReport sorts and labels the rows.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using MySqlConnector;
using Jil;

using TLibs;
using TWebApi;

namespace SyriVel.Controllers
{
	public class StockReportController : ApiController
    {
		private static readonly TConnection DataConnection = new TConnection();

		/// <summary>
		/// entries and totals are only added to, never cleared, so each report relies on a fresh
		/// controller instance.
		/// </summary>
		private List<string> entries = new List<string>();
		private List<string[]> report = new List<string[]>();

		private struct Description
		{
			public string Number;
			public string Name;
		}
		private Dictionary<ushort, Description> descriptions = new Dictionary<ushort, Description>();

		private class Totals
		{
			public ushort Code;
			public int Balance;
			/// <summary>
			/// Balance is the summed balance for Move up to Start - 1, and Period holds four sums
			/// indexed by movement Kind minus 2.
			/// </summary>
			public int[] Period;
		}
		private Dictionary<ushort, Totals> totals = new Dictionary<ushort, Totals>();

		public class RequestStockReport
		{
			public byte Office;
			public int Start;
			public int End;
			public int Begin;
		}

		byte office;
		MySqlParameter parameterOffice;
		MySqlParameter parameterStart;
		MySqlParameter parameterStart2;
		MySqlParameter parameterEnd;
		MySqlParameter parameterBegin;

		[Route( "stockreport" )]
		[BasicAuthenticationFilter]
		[HttpPost]
		public async Task<IHttpActionResult> StockReport()
		{
			try
			{
				RequestStockReport request = await TWebUtil.RequestJson<RequestStockReport>( Request );

				office = request.Office;
				parameterOffice = TConnection.Parameter( "?v1", MySqlDbType.UByte, request.Office );
				// ?v2 is Start - 1, so the balance query covers only movements before Start, while
				// ?v3 is the lowest Move counted in the period totals.
				parameterStart = TConnection.Parameter( "?v2", MySqlDbType.Int32, request.Start - 1 );
				parameterStart2 = TConnection.Parameter( "?v3", MySqlDbType.Int32, request.Start );
				parameterEnd = TConnection.Parameter( "?v4", MySqlDbType.Int32, request.End );
				parameterBegin = TConnection.Parameter( "?v5", MySqlDbType.Int32, request.Begin );

				// get all codes and descriptions
				GetDescriptions();

				// get balances
				GetBalances();

				// get totals
				GetTotals( request.Begin, request.Start );

				// add header line
				AddHeader();

				// fill report and compute totals
				FillReport();

				return Ok( JSON.Serialize( report ) );
			}
			catch ( Exception ex )
			{
				return new ErrorResult( ex );
			}
		}

		private void GetDescriptions()
		{
			descriptions.Clear();
			using ( PooledReader pooledReader = new PooledReader( DataConnection, out MySqlDataReader dataReader,
				"SELECT Code, Number, Name FROM Items" ) )
            {
				while ( dataReader.Read() )
				{
					ushort code = dataReader.GetUInt16( 0 );
					string number = dataReader.GetString( 1 );
					string name = dataReader.GetString( 2 );
					descriptions.Add( code, new Description() { Number = number, Name = name } );
				}
			}
		}

		private void GetBalances()
		{
			string where = string.Empty;
			// Office 0 adds no office clause, so balances cover every station.
			TString.AddAnd( ref where, "t0.Office = ?v1", office > 0, false );
			TString.AddAnd( ref where, "t1.Move <= ?v2", true, false );
			using ( PooledReader pooledReader = new PooledReader( DataConnection, out MySqlDataReader dataReader,
				"SELECT t1.Code, SUM(t1.Balance) AS Quantity FROM Movements AS t1" +
				" JOIN Stations AS t0 ON t0.Id = t1.Station" +
				" WHERE " + where + " GROUP BY t1.Code", parameterOffice, parameterStart, parameterBegin ) )
			{
				while ( dataReader.Read() )
				{
					ushort code = dataReader.GetUInt16( 0 );

					// Rows with code 0 are skipped and never reach the report.
					if ( code == 0 )
                    {
						continue;
                    }

					int balance = dataReader.GetInt32( 1 );
					if ( totals.TryGetValue( code, out Totals total ) )
					{
						total.Balance = balance;
					}
					else
					{
						totals.Add( code, new Totals() { Code = code, Balance = balance, Period = new int[4] } );
					}
				}
			}
		}

		private void GetTotals( int begin, int start)
		{
			string where = string.Empty;
			// With Begin below Start the range is Start <= Move <= End, so Begin 1, Start 10 and
			// End 20 keep Move 10 to 20; otherwise both bounds use <=.
			string comp = begin < start ? ">=" : "<=";
			TString.AddAnd( ref where, "t0.Office = ?v1", office > 0, false );
			TString.AddAnd( ref where, string.Format( "t1.Move {0} ?v3 AND t1.Move <= ?v4", comp ), true, false );
			using ( PooledReader pooledReader = new PooledReader( DataConnection, out MySqlDataReader dataReader,
				"SELECT t1.Code, t1.Kind, SUM(t1.Quantity) FROM Movements AS t1" +
				" JOIN Stations AS t0 ON t0.Id = t1.Station" +
				" WHERE " + where + " GROUP BY t1.Code," +
				" t1.Kind, t1.Quantity", parameterOffice, parameterStart2, parameterEnd, parameterBegin ) )
			{
				while ( dataReader.Read() )
				{
					ushort code = dataReader.GetUInt16( 0 );

					if ( code == 0 )
					{
						continue;
					}

					// kind is 2-based
					int index = dataReader.GetByte( 1 ) - 2;
					int total = dataReader.GetInt32( 2 );

					if ( totals.TryGetValue( code, out Totals value ) )
					{
						// Grouping also by Quantity can return several rows for one code and kind,
						// so existing sums are added to rather than overwritten.
						value.Period[index] += total;
					}
					else
					{
						int[] period = new int[4];
						// A Kind outside 2 to 5 gives an index outside the four-slot array, and
						// the request fails through the catch.
						period[index] = total;
						totals.Add( code, new Totals() { Code = code, Balance = 0, Period = period } );
					}
				}
			}
		}

		private void AddHeader()
		{
			report.Clear();
			entries.Add( "codigo" );
			entries.Add( "descripcion" );
			entries.Add( "saldoini" );
			entries.Add( "compra" );
			entries.Add( "salida" );
			entries.Add( "dev.prove." );
			entries.Add( "dev.interna" );
			report.Add( entries.ToArray() );
		}

		private string OrderByDescription( KeyValuePair<ushort, Totals> kvp )
		{
			// Codes without a description sort under an empty name, ahead of every named item.
			return descriptions.TryGetValue( kvp.Key, out Description desc ) ? desc.Name : string.Empty;
		}

		private void FillReport()
		{
			int[] sum = new int[7];
			foreach ( KeyValuePair<ushort, Totals> kvp in totals.OrderBy( OrderByDescription ) )
			{
				Totals total = kvp.Value;
				// When the code has no description, desc stays default and the first two cells are
				// null.
				descriptions.TryGetValue( kvp.Value.Code, out Description desc );
				string[] array = new string[7];
				// after is the closing quantity: with Balance 100 and Period 40, -30, 5 it is 115,
				// and the row shows 100.00, 40.00, 30.00, 5.00, 115.00 in N2, because column 4
				// negates Period[1].
				int after = total.Balance + total.Period[0] + total.Period[1] + total.Period[2];
				array[0] = desc.Number;
				array[1] = desc.Name;
				array[2] = total.Balance.ToString( "N2" );
				array[3] = total.Period[0].ToString( "N2" );
				array[4] = (-total.Period[1]).ToString( "N2" );
				array[5] = total.Period[2].ToString( "N2" );
				array[6] = after.ToString( "N2" );
				sum[2] += total.Balance;
				sum[3] += total.Period[0];
				sum[4] += -total.Period[1];
				sum[5] += total.Period[2];
				sum[6] += after;
				report.Add( array );
			}

			// blank line
			Program.AddBlank( report, 7 );

			// totals line
			string[] totalLine = new string[7];
			totalLine[0] = "";
			totalLine[1] = "TOTALES";
			// Only columns 2 to 6 hold sums, and sum[0] and sum[1] stay 0 and are not printed.
			for ( int i = 2; i < 7; ++i )
			{
				totalLine[i] = sum[i].ToString( "N2" );
			}
			report.Add( totalLine );
		}
	}
}
