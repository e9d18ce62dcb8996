/*
 * Supplies the command name and both parsing ends of GetFilesVersionCommand. ProcessRequest makes
 * the whole UTF-8 payload the header that ExecuteCommand splits. ProcessResponse checks the
 * "length*text" reply that ExecuteCommand sends.
 */
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using SuperSocket.SocketEngine;
using SuperSocket.SocketBase.Command;
using FileServer;
using System.ServiceModel;
using System.ServiceModel.Description;
using ASI;
using log4net;
using System.Web.Script.Serialization;

namespace LanvoZa
{
    public partial class GetFilesVersionCommand : Command
    {


        public override string CommandName
        {
            get { return "GetFilesVersion"; }
        }



        public override IRequestInfo ProcessRequest(byte[] data)
        {
            // The payload has no body part; its entire text becomes the header.
            return new BinaryWithHeaderRequestInfo(this.CommandName, data.ToUTF8String());
        }



        public override IPackageInfo ProcessResponse(byte[] data)
        {
            if (data.Length < 1)
                return NullPackageInfo;




            string filesinfo = data.ToUTF8String();
            // Exactly two parts are required. A listing that itself contains '*' splits into more
            // parts and falls through to the base parser.
            string[] filesinfos = filesinfo.Split('*');
            if (filesinfos.Length == 2)
            {
                int sentLength;
                // An unparseable length leaves sentLength at 0, so only empty text can match. For
                // example, "5*hello" yields a package, while "6*hello" yields NullPackageInfo.
                int.TryParse(filesinfos[0], out sentLength);
                if (sentLength == filesinfos[1].Length)
                {
                    return new ClientPackageInfo
                    {
                        Key = this.CommandName,
                        Header = filesinfos[1],
                    };
                }
                else
                {
                    return NullPackageInfo;
                }
            }
            else
            {
                return base.ProcessResponse(data);
            }

        }



        public override string FinalProcess(IPackageInfo packageInfo)
        {


            return base.FinalProcess(packageInfo);
        }
    }
}
