using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalvoTro
{
    // 一个会话，列表的一行
    internal sealed class Conv
    {
        public string ConversationID = string.Empty;
        public string GroupID = string.Empty;
        public string PeerID = string.Empty;
        public string Title = string.Empty;
        public string FaceURL = string.Empty;
        public string LastText = string.Empty;
        public int SessionType;
        public int Unread;
        public long LastTime;
        public long MaxSeq;

        /// <summary>
        /// The reverse of ShellForm.ConversationIdOf: "si_" is a single chat, "g_" and "sg_" carry
        /// the group ID.
        /// </summary>
        public static Conv FromConversationID(string id)
        {
            Conv c = new Conv();
            c.ConversationID = id ?? string.Empty;
            if (c.ConversationID.StartsWith("si_", StringComparison.Ordinal))
            {
                c.SessionType = 1;
            }
            else if (c.ConversationID.StartsWith("g_", StringComparison.Ordinal))
            {
                c.SessionType = 2;
                c.GroupID = c.ConversationID.Substring(2);
            }
            else if (c.ConversationID.StartsWith("sg_", StringComparison.Ordinal))
            {
                c.SessionType = 3;
                c.GroupID = c.ConversationID.Substring(3);
            }
            return c;
        }
    }

    internal sealed class Msg
    {
        public string SendID = string.Empty;
        public string RecvID = string.Empty;
        public string GroupID = string.Empty;
        public string ServerMsgID = string.Empty;
        public string ClientMsgID = string.Empty;
        public string SenderNickname = string.Empty;
        public string SenderFaceURL = string.Empty;
        public string Text = string.Empty;
        public int SessionType;
        public int ContentType;
        public int Status;
        public long Seq;
        public long SendTime;

        public bool IsMine(string userID)
        {
            return SendID == userID;
        }
    }

    internal sealed class UserInfo
    {
        public string UserID = string.Empty;
        public string Nickname = string.Empty;
        public string FaceURL = string.Empty;
    }

    internal static class DictExt
    {
        // net48 has no Dictionary.GetValueOrDefault.
        public static object GetValueOrDefault(Dictionary<string, object> dict, string key)
        {
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value : null;
        }
    }

    // 读取 JavaScriptSerializer 解出的字典：对象为 Dictionary，数组为 ArrayList
    internal static class JsonHelp
    {
        public static string Str(Dictionary<string, object> dict, string key)
        {
            object value = DictExt.GetValueOrDefault(dict, key);
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> dict, string key)
        {
            return (int)Lng(dict, key);
        }

        public static long Lng(Dictionary<string, object> dict, string key)
        {
            object value = DictExt.GetValueOrDefault(dict, key);
            if (value == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        public static Dictionary<string, object> Dict(object value)
        {
            return value as Dictionary<string, object>;
        }

        public static List<object> List(object value)
        {
            IList list = value as IList;
            if (list == null)
            {
                return null;
            }
            List<object> result = new List<object>();
            foreach (object item in list)
            {
                result.Add(item);
            }
            return result;
        }

        public static string Md5Hex(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Text messages carry {"content":"…"}, @-messages {"text":"…"}; content that is not a
        /// JSON object is plain text already.
        /// </summary>
        public static string TextFromContent(int contentType, string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }
            Dictionary<string, object> obj;
            try
            {
                obj = new JavaScriptSerializer().DeserializeObject(content) as Dictionary<string, object>;
            }
            catch
            {
                return content;
            }
            if (obj == null)
            {
                return content;
            }
            return obj.ContainsKey("content") ? Str(obj, "content") : Str(obj, "text");
        }
    }

    internal static class ContentText
    {
        // 列表和气泡里显示的一行：有文字用文字，否则按类型给标签
        public static string Preview(int contentType, string text, string fallback)
        {
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
            switch (contentType)
            {
                case 102: return "[图片]";
                case 103: return "[语音]";
                case 104: return "[视频]";
                case 105: return "[文件]";
                default: return fallback;
            }
        }
    }
}
