using log4net;
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;

namespace LanvoZa
{
    /// <summary>
    /// Base of the protocol commands: the server runs ExecuteCommand, the client side turns the
    /// answer into a package and a final string. A new instance parses each request, so parsing
    /// state may live in its fields.
    /// </summary>
    public abstract class Command : CommandBase<BinaryAppSession, BinaryWithHeaderRequestInfo>, ICommand
    {
        public const char Separator = '|';

        public const string Success = "OK";

        /// <summary>
        /// Not complete yet: more frames are needed.
        /// </summary>
        public static readonly IRequestInfo NullRequestInfo = null;

        /// <summary>
        /// Not complete yet: more bytes are needed.
        /// </summary>
        public static readonly IPackageInfo NullPackageInfo = null;

        protected static readonly ILog Logger = LogManager.GetLogger(typeof(Command));

        /// <summary>
        /// The request's header text, once it has come.
        /// </summary>
        protected string header;

        public abstract string CommandName { get; }

        public override string Name
        {
            get { return CommandName; }
        }

        /// <summary>
        /// The first frame is the header text, the second the body.
        /// </summary>
        public virtual IRequestInfo ProcessRequest(byte[] data)
        {
            if (header == null)
            {
                header = data.ToUTF8String();
                return NullRequestInfo;
            }

            return new BinaryWithHeaderRequestInfo(CommandName, header, data);
        }

        public virtual IPackageInfo ProcessResponse(byte[] data)
        {
            if (data.Length < 1)
                return NullPackageInfo;

            return new ClientPackageInfo { Key = CommandName, Header = data.ToUTF8String() };
        }

        public virtual string FinalProcess(IPackageInfo packageInfo)
        {
            return (packageInfo as ClientPackageInfo)?.Header;
        }

        public override void ExecuteCommand(BinaryAppSession session, BinaryWithHeaderRequestInfo requestInfo)
        {
            session.Send(CommandName);
            session.Send(Success);
        }
    }
}
