/*
 * Sends one mail message over a raw SMTP connection: callers set the public fields and server
 * settings, add up to ten To and ten BCC addresses, then call Send. Send checks that there is a
 * recipient and a server, and ConnectServer then runs the whole dialogue in a fixed order:
 * greeting, HELO or EHLO with AUTH LOGIN, MAIL FROM, one RCPT TO per address, DATA, the built
 * message, QUIT. Each command goes through ExceCommand, which writes with SendCommand, reads the
 * full reply with ReadCommand and accepts it only if its three-digit code is in CodeRespond. Error
 * text collects in MessageError, and the whole exchange collects in logs, with the password line
 * masked when a password is set.
 */
using System;
using System.Net.Sockets;
using System.Net.Mail;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
namespace AlleNex.Utility
{
    /// <summary>
    /// SmtpMail 的摘要说明。
    /// </summary>
    public class ESmtpMail
    {
        /*
              500 Syntax error, command unrecognized
      501 Syntax error in parameters or arguments
      502 Command not implemented
      503 Bad sequence of commands
      504 Command parameter not implemented
      211 System status, or system help reply
      214 Help message
              [Information on how to use the receiver or the meaning of a particular non-standard command; this reply is useful only to the human user]
      220 <domain> Service ready
      221 <domain> Service closing transmission channel
      421 <domain> Service not available, closing transmission channel
              [This may be a reply to any command if the service knows it must shut down]
      250 Requested mail action okay, completed
      251 User not local; will forward to <forward-path>
      450 Requested mail action not taken: mailbox unavailable
               [E.g., mailbox busy]
      550 Requested action not taken: mailbox unavailable
               [E.g., mailbox not found, no access, or command rejected for policy reasons]
      451 Requested action aborted: error in processing
      551 User not local; please try <forward-path>
      452 Requested action not taken: insufficient system storage
      552 Requested mail action aborted: exceeded storage allocation
      553 Requested action not taken: mailbox name not allowed
               [E.g., mailbox syntax incorrect]
      354 Start mail input; end with <CRLF>.<CRLF>    
         */

        #region 成员
        /// <summary>
        ///字符集
        /// </summary>
        public string Charset = "GB2312";
        //邮件发送者地址
        public string From = "";
        //发送者昵称
        public string FromName = "";
        //回复地址
        public string ReplyTo = "";

        /// <summary>
        ///smtp mail server
        /// </summary>
        private string mailDomain = "";

        /// <summary>
        /// Port used by TcpClient in ConnectServer; it stays 25 unless MailDomain carries a :port
        /// suffix or MailDomainPort is set.
        /// </summary>
        private int mailDomainPort = 25;
        /// <summary>
        /// Chooses between EHLO plus AUTH LOGIN and a plain HELO in ConnectServer; only the
        /// MailServerUserName setter changes it, making it true for a non-blank user name.
        /// </summary>
        private bool AuthFlag = false;

        private string mailServerUserName = "";
        /// <summary>
        /// Sent Base64-encoded during AUTH LOGIN; after that exchange its encoded line is replaced
        /// by asterisks in logs.
        /// </summary>
        private string mailServerPassWord = "";
        /// <summary>
        /// Sent as a MIME encoded word in the Charset when Charset is non-empty, otherwise sent
        /// raw.
        /// </summary>
        public string Subject = "";
        //发送地址列表
        private System.Collections.Hashtable alTo = new System.Collections.Hashtable();
        //抄送地址列表
        private System.Collections.Hashtable alCc = new System.Collections.Hashtable();

        /// <summary>
        /// After the Priority setter it always holds High, Normal or Low; ConnectServer writes it
        /// to X-MSMail-Priority and Importance and maps it to 1, 5 or 3 for X-Priority.
        /// </summary>
        private string _strPriority = "Normal"; //Hight Normal Low

        /// <summary>
        /// Most protocol failures append here with +=, so text from earlier calls on the same
        /// instance can remain, while connection, network and validation failures overwrite it.
        /// </summary>
        private string MessageError;

        //邮件内容
        public string Body;
        /// <summary>
        /// When both Body and HtmlBody are set, GetBodyEncode sends them as multipart/alternative;
        /// null, not an empty string, is what marks a part as absent.
        /// </summary>
        public string HtmlBody;

        /// <summary>
        /// Transcript of every command sent and every reply read, appended in order and exposed
        /// through Logs.
        /// </summary>
        string logs = "";

        /// <summary>
        /// SMTP requires CRLF line endings, so every command and header line ends with this.
        /// </summary>
        private string crlf = "\r\n";

        //错误应答
        private System.Collections.Hashtable ErrorRespond = new System.Collections.Hashtable();
        //成功应答
        private System.Collections.Hashtable CodeRespond = new System.Collections.Hashtable();

        //收件人名称
        public string RecipientName = "";

        /// <summary>
        /// Next free key in alTo and the count of To addresses added; keys run from 0 to 9, which
        /// lets ConnectServer read alTo[i] by index.
        /// </summary>
        private int alTo_P = 0;
        /// <summary>
        /// Same role for alCc, whose addresses get RCPT TO commands but appear in no header, so
        /// they act as blind copies.
        /// </summary>
        private int alCc_P = 0;

        //MIME边界
        internal string MimeBoundary;

        /// <summary>
        /// Opened by ConnectServer and closed there after QUIT, by Send after a failure, or by the
        /// finalizer.
        /// </summary>
        private TcpClient tcpsmtp;
        private NetworkStream netStream;
        #endregion

        #region 属性赋值
        //格式：[用户名:密码@]服务器[:端口]
        public string MailDomain
        {
            // Parses [user:password@]host[:port]; a blank or whitespace value leaves every setting
            // unchanged.
            set
            {
                string s = value.Trim();
                if (s != "")
                {
                    // LastIndexOf lets the user part itself hold an @: for a@b:pw@mx:587 the
                    // account is a@b:pw, the user a@b, the password pw, the host mx and the port
                    // 587.
                    int i = s.LastIndexOf("@");
                    if (i != -1)
                    {
                        string account = s.Substring(0, i);
                        // Splits at the first colon, so the account part must contain one; going
                        // through the property also sets AuthFlag.
                        MailServerUserName = account.Substring(0, account.IndexOf(":"));
                        MailServerPassWord = account.Substring(account.IndexOf(":") + 1, account.Length - account.IndexOf(":") - 1);
                        s = s.Substring(i + 1, s.Length - i - 1);
                    }

                    // The port is whatever follows the first colon of the remaining host part and
                    // must parse as an integer; without a colon the earlier port is kept.
                    i = s.IndexOf(":");
                    if (i != -1)
                    {
                        mailDomain = s.Substring(0, i);
                        mailDomainPort = Convert.ToInt32(s.Substring(i + 1, s.Length - i - 1));
                    }
                    else
                    {
                        mailDomain = s;
                    }
                }
            }
        }

        public int MailDomainPort
        {
            set
            {
                mailDomainPort = value;
            }
        }
        public string MailServerUserName
        {
            set
            {
                // A whitespace-only name counts as none and switches authentication off.
                if (value.Trim() != "")
                {
                    mailServerUserName = value.Trim();
                    AuthFlag = true;
                }
                else
                {
                    mailServerUserName = "";
                    AuthFlag = false;
                }
            }
        }
        public string MailServerPassWord
        {
            set
            {
                mailServerPassWord = value;
            }
        }
        /// <summary>
        /// Accepts the names high, normal and low in any case, or the X-Priority numbers 1, 3 and
        /// 5; any other value becomes Normal.
        /// </summary>
        public string Priority
        {
            set
            {
                switch (value.ToLower())
                {
                    case "high":
                        _strPriority = "High";
                        break;
                    case "1":
                        _strPriority = "High";
                        break;
                    case "normal":
                        _strPriority = "Normal";
                        break;
                    case "3":
                        _strPriority = "Normal";
                        break;
                    case "low":
                        _strPriority = "Low";
                        break;
                    case "5":
                        _strPriority = "Low";
                        break;
                    default:
                        _strPriority = "Normal";
                        break;
                }
            }
        }
        #endregion

        // SMTP

        public string ErrorMessage
        {
            get { return MessageError; }
        }

        public string Logs
        {
            get { return logs; }
        }

        /// <summary>
        /// Fills the reply-code tables; ExceCommand treats a code in CodeRespond as success and
        /// uses ErrorRespond only to describe a failure, so a code in neither table also fails but
        /// reports the raw reply.
        /// </summary>
        private void HashInit()
        {
            CodeRespond.Add("220", "<domain> Service ready");
            ErrorRespond.Add("500", "Syntax error, command unrecognized");
            ErrorRespond.Add("432", "A password transition is needed");
            ErrorRespond.Add("534", "Authentication mechanism is too weak");
            ErrorRespond.Add("538", "Encryption required for requested authentication mechanism");
            ErrorRespond.Add("454", "Temporary authentication failure");
            ErrorRespond.Add("530", "Authentication required");
            CodeRespond.Add("250", "Requested mail action okay, completed");
            CodeRespond.Add("251", "User not local; will forward to <forward-path>");
            CodeRespond.Add("354", "Start mail input; end with <CRLF>.<CRLF>");
            CodeRespond.Add("221", "<domain> Service closing transmission channel");
            ErrorRespond.Add("421", "<domain> Service not available, closing transmission channel");
            ErrorRespond.Add("550", "Requested action not taken: mailbox unavailable (e.g., mailbox not found, no access, or command rejected for policy reasons)");
            ErrorRespond.Add("451", "Requested action aborted: error in processing");
            ErrorRespond.Add("501", "Syntax error in parameters or arguments");
            ErrorRespond.Add("553", "Requested action not taken: mailbox name not allowed (e.g., mailbox syntax incorrect)");
            ErrorRespond.Add("551", "User not local; please try <forward-path>");
            ErrorRespond.Add("452", "Requested action not taken: insufficient system storage");
            ErrorRespond.Add("552", "Requested mail action aborted: exceeded storage allocation");
            ErrorRespond.Add("502", "Command not implemented");
            CodeRespond.Add("334", "reply with the text part containing a BASE64 encoded string");
            CodeRespond.Add("235", "Authentication successful");
            ErrorRespond.Add("503", "Bad sequence of commands");
            ErrorRespond.Add("504", "Command parameter not implemented");
            ErrorRespond.Add("450", "Requested mail action not taken: mailbox unavailable(e.g., mailbox busy)");

        }

        // b64encode
        private string B64Encode(string strInput, Base64FormattingOptions options = Base64FormattingOptions.None)
        {
            // Text becomes bytes of the configured Charset, or of Encoding.Default when Charset is
            // empty, so the Base64 matches the charset declared in the headers.
            Byte[] arrInput = (Charset == "" ? Encoding.Default : Encoding.GetEncoding(Charset)).GetBytes(strInput);
            return Convert.ToBase64String(arrInput, options);
        }

        // b64decode
        private string B64Decode(string strInput)
        {
            Byte[] arrInput = Convert.FromBase64String(strInput);
            return Encoding.Default.GetString(arrInput);
        }

        //--------------------- 构造函数 -------------------------------------    
        public ESmtpMail()
        {
            //生成随机MIME边界  		
            MimeBoundary = GetBoundary();
        }

        //--------------------- 析构函数 -------------------------------------    
        ~ESmtpMail()
        {
            // Releases the connection if the object is collected while it is still open.
            if (netStream != null)
                netStream.Close();
            if (tcpsmtp != null)
                tcpsmtp.Close();
        }

        //--------------------- 添加一个收件人 -------------------------------------    
        //添加成功时计数增1，收件人过多时返回false
        //参数：str 收件人地址

        public bool AddRecipient(string str)
        {
            // Null, blank and @-less addresses are ignored but still report success, so only the
            // ten-address limit returns false.
            if (str == null)
                return true;
            str = str.Trim();
            if (str == "" || str.IndexOf("@") == -1)
                return true;
            // At most ten To addresses are kept, matching the ten-slot array ConnectServer uses
            // for its RCPT TO batch.
            if (alTo_P >= 10)
            {
                MessageError += "收件人过多";
                return false;
            }
            // Keys are the ints 0 to 9 in insertion order; alTo[0] becomes the To header and the
            // rest go into the CC header.
            alTo.Add(alTo_P, str);
            alTo_P++;
            return true;
        }

        //----------------------批量添加收件人 ------------------------------------
        public bool AddRecipient(string[] str)
        {
            // Stops at the first address over the limit; addresses before it stay added.
            int i;
            for (i = 0; i < str.Length; i++)
            {
                if (!AddRecipient(str[i]))
                    return false;
            }
            return true;
        }

        //--------------------- 添加抄送人 -------------------------------------    
        //添加成功时计数增1，抄送人过多时返回false
        public bool AddRecipientBCC(string str)
        {
            // Unlike AddRecipient, the address is stored untrimmed and is not checked for an @.
            if (str == null || str.Trim() == "")
                return true;
            if (alCc_P < 10)
            {
                alCc.Add(alCc_P, str);
                alCc_P++;
                return true;
            }
            else
            {
                MessageError += "收件人过多";
                return false;
            }
        }
        //----------------------批量添加抄送人 ------------------------------------
        public bool AddRecipientBCC(string[] str)
        {
            int i;
            for (i = 0; i < str.Length; i++)
            {
                if (!AddRecipientBCC(str[i]))
                    return false;
            }
            return true;
        }
        // 发送命令
        private bool SendCommand(string CommandMsg)
        {
            // Blank commands send nothing and count as success.
            if (CommandMsg == null || CommandMsg.Trim() == "")
                return true;
            logs += CommandMsg;
            // Commands and the message text are written in Encoding.Default, so raw header values
            // such as FromName and RecipientName go out in that encoding.
            Byte[] CommandBytes = Encoding.Default.GetBytes(CommandMsg);
            try
            {
                netStream.Write(CommandBytes, 0, CommandBytes.Length);
            }
            catch
            {
                MessageError = "网络连接错误";
                return false;
            }
            return true;
        }

        // 读取返回的命令
        private string ReadCommand()
        {
            int StreamSize;
            string returnCommand = "";
            Byte[] ReadBytes = new Byte[1024];
            // Keeps reading until the text ends with a final reply line, three digits followed by
            // a space or nothing and then CRLF; lines like 250-SIZE in a multi-line EHLO reply do
            // not match, so the loop waits for the closing line. A read of zero bytes means the
            // server closed and also ends the loop.
            do
            {
                try
                {
                    StreamSize = netStream.Read(ReadBytes, 0, ReadBytes.Length);
                }
                catch
                {
                    MessageError = "网络连接错误";
                    // The literal string false is the failure marker that ExceCommand checks for.
                    return "false";
                }
                returnCommand += Encoding.Default.GetString(ReadBytes, 0, StreamSize);
            } while (StreamSize > 0 && !Regex.IsMatch(returnCommand, @"(^|\n)\d{3}( .*)?\r\n$")); //读到完整的最后一行
            logs += returnCommand;
            return returnCommand;
        }


        //执行命令
        private bool ExceCommand(string sCommand, string methodname)
        {
            // Null or blank commands succeed without network traffic; the ten-slot RCPT TO arrays
            // depend on this for their empty slots.
            if (sCommand != null && sCommand.Trim() != "")
            {
                if (SendCommand(sCommand))
                {
                    string sRecieved = ReadCommand();
                    if (sRecieved == "false")
                        return false;
                    // Only the first three characters are compared, which for a multi-line reply
                    // is the code of its first line.
                    string sReturnValue = sRecieved.Substring(0, sRecieved.Length >= 3 ? 3 : sRecieved.Length);

                    // Example: 535 is in neither table, so the raw reply is appended; 550 is in
                    // ErrorRespond, so its code and description are appended.
                    if (CodeRespond[sReturnValue] == null)
                    {
                        if (ErrorRespond[sReturnValue] == null)
                            MessageError += sRecieved;
                        else
                            MessageError += sReturnValue + ErrorRespond[sReturnValue].ToString() + crlf;
                        MessageError += methodname;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                    return false;
            }
            return true;
        }


        //执行命令
        private bool ExceCommand(string[] sCommand, string methodname)
        {
            int i;
            for (i = 0; i < sCommand.Length; i++)
            {
                // Runs the commands one after another and stops at the first rejected reply, so
                // later commands are never sent; for AUTH LOGIN the password is not sent if the
                // user name is refused.
                if (!ExceCommand(sCommand[i], ""))
                {
                    MessageError += crlf;
                    MessageError += methodname;
                    return false;
                }
            }
            return true;
        }

        //连接服务器
        //成功返回true,否则返回false
        private bool ConnectServer()
        {
            try
            {
                // Any connection exception, such as an unknown host, is stored whole in
                // MessageError.
                tcpsmtp = new TcpClient(mailDomain, mailDomainPort);
            }
            catch (Exception exp)
            {
                MessageError = exp.ToString();
                return false;
            }
            netStream = tcpsmtp.GetStream();

            // The tables are built on first use and kept, so a second Send on the same object does
            // not add the codes again, which Hashtable.Add would reject as duplicates.
            if (CodeRespond.Count == 0)
                HashInit();
            string str = ReadCommand();
            // The greeting must carry a code from CodeRespond, normally 220.
            if (CodeRespond[str.Substring(0, str.Length >= 3 ? 3 : str.Length)] == null)
            {
                MessageError = "网络连接失败";
                return false;
            }
            else
            {
                StringBuilder sbCommand = new StringBuilder();
                if (AuthFlag)
                {

                    // Expected replies in order: 250 to EHLO, 334 to AUTH LOGIN, 334 to the
                    // encoded user name and 235 to the encoded password.
                    string[] sCommand = new string[4];
                    sCommand[0] = "EHLO " + mailDomain + crlf;
                    sCommand[1] = "AUTH LOGIN" + crlf;
                    sCommand[2] = B64Encode(mailServerUserName) + crlf;
                    sCommand[3] = B64Encode(mailServerPassWord) + crlf;

                    bool authResult = ExceCommand(sCommand, ""); //进行BASE64编码,输入用户和密码
                    // Masking runs before the result is checked, so the logged password line is
                    // hidden even when authentication fails.
                    if (mailServerPassWord != "")
                        logs = logs.Replace(sCommand[3], "******" + crlf);
                    if (!authResult)
                        return false;
                }
                else
                {
                    sbCommand.Append("HELO ");
                    sbCommand.Append(mailDomain);
                    sbCommand.Append(crlf);
                    if (!ExceCommand(sbCommand.ToString(), ""))
                        return false;
                    sbCommand.Remove(0, sbCommand.Length);
                }
                // In the AUTH branch sbCommand was never used and in the HELO branch it was
                // emptied, so it holds only this command.
                sbCommand.Append("MAIL FROM:<");
                sbCommand.Append(From);
                sbCommand.Append(">" + crlf);

                if (!ExceCommand(sbCommand.ToString(), ""))
                    return false;

                // Unused slots stay null and are skipped by ExceCommand, so the fixed size of ten
                // matches the recipient limit.
                string[] sCommand1 = new string[10];
                for (int i = 0; i < alTo.Count; i++)
                {
                    sCommand1[i] = "RCPT TO:<" + alTo[i].ToString() + ">" + crlf;
                }
                if (!ExceCommand(sCommand1, ""))
                    return false;

                //抄送
                sCommand1 = new string[10];
                // BCC addresses get their own RCPT TO batch but are left out of every header
                // below.
                for (int i = 0; i < alCc.Count; i++)
                {
                    sCommand1[i] = "RCPT TO:<" + alCc[i].ToString() + ">" + crlf;
                }
                if (!ExceCommand(sCommand1, ""))
                    return false;

                sbCommand.Remove(0, sbCommand.Length);
                // After DATA the server answers 354, which is in CodeRespond, and then waits for
                // the message text.
                sbCommand.Append("DATA" + crlf);
                if (!ExceCommand(sbCommand.ToString(), ""))
                    return false;
                sbCommand.Remove(0, sbCommand.Length);


                // Headers and body are built as one string; the blank line that separates them
                // comes from GetBodyEncode.
                String strMessage = "" ;
                strMessage += "From:" + FromName + "<" + From + ">" + crlf;
                if (ReplyTo.Trim() != "")
                {
                    strMessage += "Reply-To: " + ReplyTo + crlf;
                }
                // The To header shows only the first address, with RecipientName in front of it.
                strMessage += "To:" + RecipientName + "<" + alTo[0] + ">" + crlf;
                // Further To addresses go into a CC header: with three addresses it reads
                // CC:<second>,<third>.
                if (alTo.Count > 1)
                {
                    strMessage += "CC:";//抄送
                    for (int i = 1; i < alTo.Count; i++)
                    {
                        strMessage += (i > 1 ? "," : "") + "<" + alTo[i] + ">";
                    }
                    strMessage += crlf;
                }
                // With a Charset the subject becomes an encoded word such as =?GB2312?B?...?= so
                // non-ASCII text survives header transport.
                if (Charset == "")
                {
                    strMessage += "Subject:" + Subject + crlf;
                }
                else
                {
                    strMessage += "Subject:";
                    strMessage += "=?" + Charset.ToUpper();
                    strMessage += "?B?" + B64Encode(Subject);
                    strMessage += "?=";
                    strMessage += crlf;
                }
                strMessage += "X-Priority:" + (_strPriority == "High" ? "1" : _strPriority == "Low" ? "5" : "3");
                strMessage += crlf;
                strMessage += "X-MSMail-Priority:" + _strPriority;
                strMessage += crlf;
                strMessage += "Importance:" + _strPriority;
                strMessage += crlf;
                strMessage += "X-Mailer: Example.Pubclass" + crlf;

                strMessage += "MIME-Version: 1.0" + crlf;
                // GetBodyEncode supplies the Content-Type header and, for a single part,
                // Content-Transfer-Encoding, followed by the blank line and the body.
                strMessage += GetBodyEncode() + crlf;
                // A line holding a single dot ends the DATA section; the server replies 250 once
                // it has accepted the message.
                strMessage += "." + crlf;

                if (!ExceCommand(strMessage, ""))
                    return false;
                strMessage = "";

                // QUIT expects 221; the streams are closed only after it succeeds, so after any
                // earlier failure Send does the closing.
                if (!ExceCommand("QUIT" + crlf, ""))
                    return false;

                netStream.Close();
                tcpsmtp.Close();
                return true;
            }//if(this.CodeRespond..
        }
        //发送
        public bool Send()
        {
            // At least one To address is required because the To header reads alTo[0].
            if (alTo.Count == 0)
            {
                MessageError = "收件人列表不能为空";
                return false;
            }
            // RecipientName defaults to the first address, so the To header then shows that
            // address as both name and address.
            if (RecipientName == "")
            {
                this.RecipientName = alTo[0].ToString();
            }
            if (mailDomain.Trim() == "")
            {
                MessageError = "必须指定SMTP服务器";
                return false;
            }
            bool sent = ConnectServer();
            // ConnectServer closes the client itself only on success, so it is closed here after
            // any failure.
            if (!sent && tcpsmtp != null)
                tcpsmtp.Close();
            return sent;
        }

        //发送
        public bool Send(string smtpserver)
        {
            // Parses the server string with the same rules as the MailDomain setter before
            // sending.
            MailDomain = smtpserver;
            return Send();
        }

        //发送
        public bool Send(string smtpserver, string from, string fromname, string replyto, string to, string toname, string subject, string body)
        {
            MailDomain = smtpserver;
            this.From = from;
            this.FromName = fromname;
            this.ReplyTo = replyto;
            // Adds to any recipients already on the instance rather than replacing them.
            AddRecipient(to);
            this.RecipientName = toname;
            this.Subject = subject;
            this.Body = body;
            return Send();
        }


        #region 邮件正文编码及文字内容以及HTML内容

        /// <summary>
        /// Picks one of four layouts: no content gives an empty text/plain part, text alone or HTML
        /// alone gives one part, and HTML alone is paired with a fixed plain-text note asking the
        /// reader to view it as HTML.
        /// </summary>
        private string GetBodyEncode()
        {
            if (this.HtmlBody == null && this.Body == null)//无邮件内容
            {
                return this.GetBodyEncodeContext("", "text/plain");
            }
            else if (this.HtmlBody == null)//只有文本内容
            {
                return this.GetBodyEncodeContext(this.Body, "text/plain");
            }
            else if (this.Body == null)//只有html内容
            {
                return this.CreateBodyEncodeContext(this.GetBodyEncodeContext("请以HTML方式查看本邮件", "text/plain"), this.GetBodyEncodeContext(this.HtmlBody, "text/html"));
            }
            else//有文本，又有html
            {
                return this.CreateBodyEncodeContext(this.GetBodyEncodeContext(this.Body, "text/plain"), this.GetBodyEncodeContext(this.HtmlBody, "text/html"));
            }
        }
        #region GetBodyEncode子方法
        /// <summary>
        /// Produces one part: Content-Type with the lower-cased Charset, base64 transfer encoding,
        /// a blank line and the encoded text.
        /// </summary>
        private string GetBodyEncodeContext(string str, string type)
        {
            StringBuilder bodyContext = new StringBuilder();
            bodyContext.Append("Content-Type: ");
            bodyContext.Append(type);
            bodyContext.Append(";\r\n");
            bodyContext.Append(" charset=\"");
            bodyContext.Append(this.Charset.ToLower());
            bodyContext.Append("\"\r\n");
            bodyContext.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            // InsertLineBreaks wraps the Base64 output every 76 characters, keeping body lines
            // within mail line-length limits.
            bodyContext.Append(this.B64Encode(str, Base64FormattingOptions.InsertLineBreaks));
            return bodyContext.ToString();
        }

        /// <summary>
        /// Wraps two parts as multipart/alternative with plain text first and HTML last; MIME
        /// readers prefer the last alternative they can show.
        /// </summary>
        private string CreateBodyEncodeContext(string bodyAtFirst, string bodyAtLast)
        {
            StringBuilder bodyContext = new StringBuilder();
            bodyContext.Append("Content-Type: multipart/alternative;");
            bodyContext.Append("boundary=\"" + this.MimeBoundary + "\"");
            // MIME-aware readers ignore the preamble text before the first boundary.
            bodyContext.Append("\r\n\r\nThis is a multi-part message in MIME format.");
            bodyContext.Append("\r\n\r\n--" + this.MimeBoundary + "\r\n");
            bodyContext.Append(bodyAtFirst);
            bodyContext.Append("\r\n\r\n--" + this.MimeBoundary + "\r\n");
            bodyContext.Append(bodyAtLast);
            // The boundary followed by two dashes closes the multipart body.
            bodyContext.Append("\r\n\r\n--" + this.MimeBoundary + "--\r\n");
            return bodyContext.ToString();
        }

        /// <summary>
        /// 生成MIME边界,
        /// 边界字符串由字母和数字系统组成
        /// </summary>
        /// <returns></returns>
        private static string GetBoundary()
        {
            //边界前面有两“-”
            return CSTR_BOUNDARY_PREFIX + Convert.ToString(new Random(~(int)DateTime.Now.AddDays(1).Ticks).Next()) + "." + Convert.ToString(new Random((int)DateTime.Now.AddDays(1).Ticks).Next());
        }
        #endregion
        #endregion

        #region 邮件相关常量
        /// <summary>
        /// MIME边界前缀.
        /// </summary>
        private const string CSTR_BOUNDARY_PREFIX = "Part.";
        #endregion
    }
}
