/*
 * Three POST endpoints read data through pooled readers on a shared static connection and return
 * each result as a Jil-serialized JSON string. They return item names keyed by code, station code
 * and branch indexed by station Id, and, for authenticated callers, the rate history for each item
 * and branch up to an end value. Any error is returned as an ErrorResult.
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
	public class ReportController : ApiController
    {
		private static readonly TConnection DataConnection = new TConnection();

		public struct CodeBranch
		{
			public string Code;
			public byte Branch;
		}

		[Route( "itemnames" )]
		[HttpPost]
		public async Task<IHttpActionResult> ItemNames()
		{
			try
			{
				await Task.CompletedTask;

				// get item codes and names
				Dictionary<ushort, string> itemNames = new Dictionary<ushort, string>();
				using ( PooledReader pooledReader = new PooledReader( DataConnection, out MySqlDataReader dataReader, "SELECT Code, Name FROM Items ORDER BY Code ASC" ) )
				{
					while ( dataReader.Read() )
					{
						// Dictionary.Add throws on a duplicate Code, which fails the whole request
						// through the catch.
						itemNames.Add( dataReader.GetUInt16( 0 ), dataReader.GetString( 1 ) );
					}
				}

				return Ok( JSON.Serialize( itemNames ) );
			}
			catch ( Exception ex )
			{
				return new ErrorResult( ex );
			}
		}

		[Route( "stations" )]
		[HttpPost]
		public async Task<IHttpActionResult> Stations()
		{
			try
			{
				await Task.CompletedTask;

				// get rate branch by code
				CodeBranch[] rateBranches = null;
				using ( PooledReader pooledReader = new PooledReader( DataConnection, out MySqlDataReader dataReader, "SELECT Id, Code, Branch FROM Stations ORDER BY Id ASC" ) )
				{
					if ( dataReader.Read() )
					{
						// Rows arrive in ascending Id order, so this first Id is the smallest and
						// later Ids grow the array; for Ids 3, 5 and 9 the length goes 4, 6, 10,
						// and unfilled slots keep a default CodeBranch with a null Code and Branch
						// 0.
						byte max = dataReader.GetByte( 0 );
						rateBranches = new CodeBranch[max + 1];
						rateBranches[max] = new CodeBranch { Code = dataReader.GetString( 1 ), Branch = dataReader.GetByte( 2 ) };
						while ( dataReader.Read() )
						{
							byte id = dataReader.GetByte( 0 );
							if ( id >= rateBranches.Length ) Array.Resize( ref rateBranches, id + 1 );
							rateBranches[id] = new CodeBranch { Code = dataReader.GetString( 1 ), Branch = dataReader.GetByte( 2 ) };
						}
					}
				}

				// rateBranches stays null when Stations has no rows, so the response is a
				// serialized null.
				return Ok( JSON.Serialize( rateBranches ) );
			}
			catch ( Exception ex )
			{
				return new ErrorResult( ex );
			}
		}

		public class RequestItemRates
		{
			public byte Branch;
			public int Start;
			public int End;
		}

		public struct EffectiveRate
		{
			public int Effective;
			public decimal Cost;
			public decimal Rate;
		}

		[Route( "itemrates" )]
		[BasicAuthenticationFilter]
		[HttpPost]
		public async Task<IHttpActionResult> ItemRates()
		{
			try
			{
				RequestItemRates request = await TWebUtil.RequestJson<RequestItemRates>( Request );
				MySqlParameter parameterBranch = TConnection.Parameter( "?v1", MySqlDbType.UByte, request.Branch );
				MySqlParameter parameterEnd = TConnection.Parameter( "?v2", MySqlDbType.Int32, request.End );

				// get effective rates
				Dictionary<int, List<EffectiveRate>> effectiveRates = new Dictionary<int, List<EffectiveRate>>();
				string where = string.Empty;
				// The branch clause is added only when Branch is above 0, so Branch 0 returns
				// rates for every branch, while Effective <= End is always added.
				TString.AddAnd( ref where, "t0.Branch = ?v1", request.Branch > 0, false );
				TString.AddAnd( ref where, "t2.Effective <= ?v2", true, false );
				using ( PooledReader pooledReader = new PooledReader( DataConnection, out MySqlDataReader dataReader,
					"SELECT t0.Branch, t2.Effective, t2.Item, t2.Cost, t2.Rate, t2.Flags FROM Rates AS t2" +
                    " JOIN Stations AS t0 ON t0.Id = t2.Station" +
					" WHERE " + where + " ORDER BY 3 ASC, 1 ASC, 2 ASC", parameterBranch, parameterEnd ) )
				{
					while ( dataReader.Read() )
					{
						byte branch = dataReader.GetByte( 0 );
						int effective = dataReader.GetInt32( 1 );
						ushort item = dataReader.GetUInt16( 2 );
						decimal cost = dataReader.GetDecimal( 3 );
						decimal rate = dataReader.GetDecimal( 4 );
						byte flags = dataReader.GetByte( 5 );

						// match "effective <= end"
						int key = item * 1000 + branch;
						if ( effectiveRates.TryGetValue( key, out List<EffectiveRate> list ) )
						{
							// IMPORTANT! This requires an ORDER BY item, branch, effective from the query
							if ( effective < request.Start && list[list.Count - 1].Effective <= request.Start )
							{
								list[list.Count - 1] = new EffectiveRate { Effective = effective, Cost = cost, Rate = rate };
								continue;
							}
							list.Add( new EffectiveRate { Effective = effective, Cost = cost, Rate = rate } );
						}
						else
						{
							// The first row for a key carries its earliest Effective value and is
							// kept whatever Start is.
							effectiveRates.Add( key, new List<EffectiveRate> { new EffectiveRate() { Effective = effective, Cost = cost, Rate = rate } } );
						}
					}
				}

				return Ok( JSON.Serialize( effectiveRates ) );
			}
			catch ( Exception ex )
			{
				return new ErrorResult( ex );
			}
		}
	}
}
