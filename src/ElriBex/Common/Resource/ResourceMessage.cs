using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace ElriBex.Common.Resource
{
    /// <summary>
    /// 埋め込みXMLリソースからクラスごとのメッセージを取得するクラス
    /// </summary>
    public class ResourceMessage
    {
        /// <summary>
        /// クラス名+ID+言語 をキーにしたメッセージ
        /// </summary>
        private static Dictionary<string, string> messages = new Dictionary<string, string>();

        private ResourceMessage()
        {
        }

        /// <summary>
        /// アセンブリに埋め込まれた「ns.file.xml」を読み込みます。
        /// 形式: &lt;messages&gt;&lt;class name="型の完全名"&gt;&lt;message id="1"&gt;&lt;ja&gt;..&lt;/ja&gt;&lt;en&gt;..&lt;/en&gt;
        /// </summary>
        public static void LoadResource(string ns, string resourceFile, Assembly asm)
        {
            using (Stream stream = asm.GetManifestResourceStream(ns + "." + resourceFile + ".xml"))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException(ns + "." + resourceFile + ".xml");
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);
                lock (messages)
                {
                    foreach (XmlElement cls in doc.DocumentElement.SelectNodes("class"))
                    {
                        foreach (XmlElement message in cls.SelectNodes("message"))
                        {
                            foreach (XmlNode text in message.ChildNodes)
                            {
                                if (text is XmlElement)
                                {
                                    messages[cls.GetAttribute("name") + "#" + message.GetAttribute("id") + "#" + text.Name] = text.InnerText.Replace("\\n", "\r\n");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// スレッドのUI言語(ja、それ以外はen)でメッセージを返します。無ければ空文字列。
        /// </summary>
        public static string GetMessage(Type type, int id)
        {
            string lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? "ja" : "en";
            string message;
            lock (messages)
            {
                if (messages.TryGetValue(type.FullName + "#" + id + "#" + lang, out message))
                {
                    return message;
                }
            }
            return "";
        }
    }
}
