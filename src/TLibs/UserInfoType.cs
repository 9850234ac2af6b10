/*
 * Holds the signed-in user's identity together with branch, company and chat display settings; the
 * role properties return false here and can be overridden by subclasses.
 */
namespace TLibs
{
    public class UserInfoType
    {
        public ChatInfo Chat;
        public uint UserId;
        public string UserCode;
        public string UserName;
        public uint UserPhoto;
        public bool[] UserRoles;
        public ushort BranchId;
        public string BranchName;
        public uint BranchSub;
        public ushort CompanyId;
        public string CompanyName;
        public string CompanyAddress;
        public uint CompanySub;
        public uint Sub;

        public UserInfoType() => Initialize();
        /// <summary>
        /// Virtual and called from the constructor, so an override runs before the subclass
        /// constructor body. UserRoles and UserPhoto are left untouched.
        /// </summary>
        public virtual void Initialize()
        {
            Chat.NameColor = "white";
            Chat.MsgColor = "white";
            UserId = BranchId = CompanyId = 0;
            BranchSub = CompanySub = Sub = 0;
            UserCode = UserName = BranchName = CompanyName = CompanyAddress = string.Empty;
        }

        public virtual bool IsMaster => false;
        public virtual bool IsSuper => false;
        public virtual bool IsAdmin => false;
    }
}
