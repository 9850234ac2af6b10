/*
 * Lists the kinds of user action as enum values.
 */
namespace TWebApi
{
    public enum UserActType
    {
        /// <summary>
        /// Zero value, so an unassigned UserActType defaults to None.
        /// </summary>
        None,
        Add, 
        Edit,
        Delete,
        NonQuery
    }
}
