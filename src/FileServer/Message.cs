/*
 * Keeps an in-memory dictionary of MesDetail records, guarded by one lock, and answers queries by
 * concatenating the matching active ones. Broadcast records (eMsg None) are keyed by fs消息ID, "_"
 * and org; targeted records are keyed by fs分发消息ID, "_N_" and org. Adding replaces any record under
 * the same key, while removal works by key, by key with fallback, or by message ID across all
 * records. Queries call IsActive, which can change a record's status, so reads also alter records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FileServer
{
    /// <summary>
    /// 消息
    /// </summary>
    public static class Message
    {
        /// <summary>
        /// Lock object for listMessage; every method that reads or changes it takes it.
        /// </summary>
        internal static object obj = new object();
        /// <summary>
        /// 消息集合
        /// </summary>
        public static Dictionary<string, MesDetail> listMessage = new Dictionary<string, MesDetail>();
        /// <summary>
        /// 添加消息
        /// </summary>
        /// <param name="vmDetail"></param>
        public static void AddMessage(MesDetail vmDetail)
        {
            // For example, message ID "7" from org "A" is stored as "7_A", and a targeted record
            // with distribution ID "9" as "9_N_A". A later record with the same key replaces the
            // earlier one, and errors, including a null record, are logged rather than thrown.
            try
            {
                lock (obj)
                {
                    if (vmDetail.eMsg == EMsgRec.None)
                    {
                        //群发消息key|消息ID
                        string key = vmDetail.fs消息ID + "_" + vmDetail.fs隶属机构;
                        if (!listMessage.ContainsKey(key))
                        {
                            listMessage.Add(key, vmDetail);
                        }
                        else
                        {
                            listMessage[key] = vmDetail;
                        }
                    }
                    else
                    {
                        string keyN = vmDetail.fs分发消息ID + "_N_" + vmDetail.fs隶属机构;
                        if (!listMessage.ContainsKey(keyN))
                        {
                            listMessage.Add(keyN, vmDetail);
                        }
                        else
                        {
                            listMessage[keyN] = vmDetail;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Common.WriteLog("添加消息失败：" + ex.Message);
            }

        }

        public static void RemoveMessage(string vsID, string vs隶属机构)
        {
            try
            {
                // Only the broadcast key form is removed; targeted entries stay, and a missing key
                // does nothing.
                string key = vsID + "_" + vs隶属机构;
                lock (obj)
                {
                    if (listMessage.ContainsKey(key))
                    {
                        listMessage.Remove(key);
                    }
                }

            }
            catch (Exception ex)
            {
                Common.WriteLog("移除消息失败2：" + ex.Message);
            }
        }

        /// <summary>
        /// 消息移除
        /// </summary>
        /// <param name="vs消息ID"></param>
        /// <param name="vs隶属机构"></param>
        public static void RemoveMessageNew(string vs消息ID, string vs隶属机构)
        {
            try
            {
                //N消息
                string keyN = vs消息ID + "_N_" + vs隶属机构;
                lock (obj)
                {
                    if (listMessage.ContainsKey(keyN))
                    {
                        listMessage.Remove(keyN);
                    }
                    else
                    {
                        //作用于群发消息
                        string key = vs消息ID + "_" + vs隶属机构;
                        if (listMessage.ContainsKey(key))
                        {
                            listMessage.Remove(key);
                        }
                    }
                }
                LanvoZa.IntegratedServer.RefreshMessages();
            }
            catch (Exception ex)
            {
                Common.WriteLog("消息移除失败：" + ex.Message);
            }
        }
        /// <summary>
        /// 撤回消息
        /// </summary>
        /// <param name="vsMessageID"></param>
        public static void RevokeMessage(string vsMessageID)
        {
            try
            {
                // Matches fs消息ID on every record, so both broadcast and targeted records carrying
                // that ID are revoked. Keys are gathered first because removing while enumerating
                // Keys would throw. Status is set to "3" before removal, so anyone still holding
                // the MesDetail sees it revoked.
                lock (obj)
                {
                    List<string> KeyList = new List<string>();
                    foreach (string fsKey in listMessage.Keys)
                    {
                        if (listMessage[fsKey].fs消息ID == vsMessageID)
                        {
                            listMessage[fsKey].fs状态 = "3";//撤回
                            KeyList.Add(fsKey);
                        }
                    }
                    foreach (string key in KeyList)
                    {
                        try
                        {
                            listMessage.Remove(key);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }


            }
            catch (Exception ex)
            {
                Common.WriteLog("消息撤回失败：" + ex.Message);
            }

        }

        /// <summary>
        /// 获取最新消息
        /// 传送消息 消息ID|消息内容|消息分类ID||消息ID|消息内容|消息分类ID
        /// </summary>
        /// <param name="vsTypeID"></param>
        /// <returns></returns>
        public static StringBuilder GetMessage(string vsTypeID, string vs隶属机构, string vs用户ID, string vs客户端ID)
        {

            // Builds "ID|content|type|" for each active record of type vsTypeID in org vs隶属机构 and
            // appends them in dictionary order with no extra separator. Broadcast records match on
            // type and org and report fs消息ID; targeted records must also match the user ID for
            // User or the client ID for Client, and report fs分发消息ID. For example, broadcast 7 with
            // content hi and type 2 gives "7|hi|2|", and on error the partial text is still
            // returned.
            StringBuilder sb = new StringBuilder();
            try
            {
                lock (obj)
                {
                    foreach (string fsKey in listMessage.Keys)
                    {
                        MesDetail detail = listMessage[fsKey];
                        // IsActive may set a record's status to "4"; that changes the MesDetail,
                        // not the dictionary, so the enumeration stays valid.
                        if (detail.IsActive())
                        {
                            if (detail.eMsg != EMsgRec.None)
                            {
                                // This second IsActive call gives the same answer unless the
                                // lifetime runs out between the two calls.
                                bool fb = detail.IsActive();
                                if (fb)
                                {
                                    switch (detail.eMsg)
                                    {
                                        case EMsgRec.User:
                                            fb = vs用户ID == detail.fs分发对象ID && vsTypeID == detail.fs消息类型 && vs隶属机构 == detail.fs隶属机构;
                                            break;
                                        case EMsgRec.Client:
                                            fb = vs客户端ID == detail.fs分发对象ID && vsTypeID == detail.fs消息类型 && vs隶属机构 == detail.fs隶属机构;
                                            break;
                                    }
                                    if (fb)
                                    {
                                        string fsMsg = detail.fs分发消息ID + "|" + detail.fs消息内容 + "|" + detail.fs消息类型 + "|";
                                        sb.Append(fsMsg);
                                    }
                                }
                            }
                            else
                            {
                                if (detail.fs消息类型 == vsTypeID && detail.fs隶属机构 == vs隶属机构)
                                {
                                    string fsMsg = detail.fs消息ID + "|" + detail.fs消息内容 + "|" + detail.fs消息类型 + "|";
                                    sb.Append(fsMsg);
                                }
                            }
                        }

                    }
                }
                return sb;
            }
            catch (Exception ex)
            {
                Common.WriteLog("消息获取失败：" + ex.Message);
                return sb;
            }

        }

        /// <summary>
        /// 获取最新消息
        /// 传送消息 消息ID|消息内容|消息分类ID||消息ID|消息内容|消息分类ID
        /// </summary>
        /// <param name="vs隶属机构"></param>
        /// <returns></returns>
        public static StringBuilder GetMessage(string vs隶属机构, string vs用户ID, string vs客户端ID)
        {

            // Same as the typed overload without the type filter. It returns every active
            // broadcast record of the org and every active targeted record of the org whose target
            // matches the user or client ID.
            StringBuilder sb = new StringBuilder();
            try
            {
                lock (obj)
                {
                    foreach (string fsKey in listMessage.Keys)
                    {
                        MesDetail detail = listMessage[fsKey];
                        if (detail.IsActive())
                        {
                            //针对类型
                            if (detail.eMsg != EMsgRec.None)
                            {
                                bool fb = false;
                                switch (detail.eMsg)
                                {
                                    case EMsgRec.User:
                                        fb = vs用户ID == detail.fs分发对象ID && vs隶属机构 == detail.fs隶属机构;
                                        break;
                                    case EMsgRec.Client:
                                        fb = vs客户端ID == detail.fs分发对象ID && vs隶属机构 == detail.fs隶属机构;
                                        break;
                                }
                                if (fb)
                                {
                                    //无类型
                                    string fsMsg = detail.fs分发消息ID + "|" + detail.fs消息内容 + "|" + detail.fs消息类型 + "|";
                                    sb.Append(fsMsg);
                                }
                            }
                            else
                            {
                                if (detail.fs隶属机构 == vs隶属机构)
                                {
                                    //无类型
                                    string fsMsg = detail.fs消息ID + "|" + detail.fs消息内容 + "|" + detail.fs消息类型 + "|";
                                    sb.Append(fsMsg);
                                }
                            }
                        }

                    }
                }
                return sb;
            }
            catch (Exception ex)
            {
                Common.WriteLog("消息获取失败2：" + ex.Message);
                return sb;
            }

        }
    }
}
