/*
 * Contract for a named command that parses raw bytes into a request and a response package and
 * turns the response package into a final string.
 */
using SuperSocket.SocketBase.Protocol;
using SuperSocket.ProtoBase;

namespace LanvoZa
{
    public interface ICommand
    {
        /// <summary>
        /// 获取指令名称
        /// </summary>
        string CommandName { get; }

        IRequestInfo ProcessRequest(byte[] data);

        IPackageInfo ProcessResponse(byte[] data);

        /// <summary>
        /// 最终处理接收的信息
        /// </summary>
        /// <param name="packageInfo"></param>
        /// <returns></returns>
        string FinalProcess(IPackageInfo packageInfo);
    }
}
