/*
 * Two authenticated POST endpoints each read a JSON body into a request class and run one
 * parameterized UPDATE. One sets Govt on the Setup row with Id 1, and the other sets Last_Period
 * and GrSys on the UserLabel row matching UserId. Any exception is returned as an ErrorResult.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Management;

using MySqlConnector;
using Jil;

using TLibs;
using TWebApi;

namespace SyriVel.Controllers
{
	public class AdminController : ApiController
    {
		private static readonly TConnection DataConnection = new TConnection();

		public class RequestSaveOptionsAdmin
		{
			public ushort UserId;
			public byte Govt;
		}

		[Route( "saveoptionsadmin" )]
		[BasicAuthenticationFilter]
		[HttpPost]
		public async Task<IHttpActionResult> SaveOptionsAdmin()
		{
			try
			{
				RequestSaveOptionsAdmin request = await TWebUtil.RequestJson<RequestSaveOptionsAdmin>( Request );

				DataConnection.ExecNonQuery( "UPDATE Setup SET Govt = ?v1 WHERE Id = 1", TConnection.Parameter( "?v1", MySqlDbType.UByte, request.Govt ) );
				// This runs only after the UPDATE succeeds, so if the UPDATE throws, row 1 stays
				// in TLookup and the exception becomes the ErrorResult.
				TLookup.DeleteRow( Lookup.Table_Setup, 1 );

				return Ok<object>( null );
			}
			catch ( Exception ex )
			{
				return new ErrorResult( ex );
			}
		}

		public class RequestSaveOptionsInst
		{
			public ushort UserId;
			public ushort Period;
			public byte GrSys;
		}

		[Route( "saveoptionsinst" )]
		[BasicAuthenticationFilter]
		[HttpPost]
		public async Task<IHttpActionResult> SaveOptionsInst()
		{
			try
			{
				RequestSaveOptionsInst request = await TWebUtil.RequestJson<RequestSaveOptionsInst>( Request );

				// An unknown UserId matches no row, so nothing changes and the call still returns
				// Ok.
				DataConnection.ExecNonQuery( "UPDATE UserLabel AS t1 SET t1.Last_Period = ?v2, t1.GrSys = ?v3 WHERE t1.Id = ?v1", 
					 TConnection.Parameter( "?v1", MySqlDbType.UInt16, request.UserId ),
					 TConnection.Parameter( "?v2", MySqlDbType.UInt16, request.Period ),
					 TConnection.Parameter( "?v3", MySqlDbType.UByte, request.GrSys ) );

				return Ok<object>( null );
			}
			catch ( Exception ex )
			{
				return new ErrorResult( ex );
			}
		}
	}
}
