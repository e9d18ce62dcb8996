/*
 * One message record whose visibility depends on a status string and an optional lifetime in
 * hours, plus a code for its recipient kind.
 */
using System;

namespace FileServer
{
    public enum EMsgRec
    {
        None,
        User,
        Client
    }
    public class MesDetail
    {
        public string fs消息内容 = "";
        public string fs消息类型 = "";
        public string fs消息ID = "";
        public string fs隶属机构 = "";
        public string fs状态 = "1";

        private string fs消息对象 = "";

        /// <summary>
        /// 针对消息下发的有效时间,显性提示保存时不根据此参数判断
        /// </summary>
        public double fiActiveTime = 0;
        public DateTime fd发送时间 = DateTime.Now;
        public EMsgRec eMsg = EMsgRec.None;
        public string fs分发对象ID = "";
        public string fs分发消息ID = "";

        /// <summary>
        /// Only status "1" is active, and a lifetime of 0 never expires. Otherwise, a message sent
        /// 3 hours ago with lifetime 2 returns false and its status becomes "4", so later calls
        /// fail without checking time.
        /// </summary>
        public bool IsActive()
        {
            if (fs状态 == "1")
            {
                if (fiActiveTime == 0)
                {
                    return true;
                }
                else
                {
                    bool fb = ((DateTime.Now - fd发送时间).TotalHours < fiActiveTime);
                    if (!fb)
                    {
                        fs状态 = "4";//超时
                    }
                    return fb;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps User to "1", Client to "2" and None to an empty string.
        /// </summary>
        public string Fs消息对象
        {
            get
            {
                switch (eMsg)
                {
                    case EMsgRec.User:
                        return "1";
                    case EMsgRec.Client:
                        return "2";
                    default:
                        return "";
                }
            }
        }
    }
}
