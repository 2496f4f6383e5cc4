/*
 * Builds the HTML for a pager bar: First, Prev, Next and Last links on the left and, on the right,
 * the page count and a window of up to five numbered page links with [<<] and [>>] jumps. The
 * constructor sets the current page, record count, page size and query string; reading Text calls
 * RenderPager, which derives the last page and the window and asks GetUrl for each link. GetUrl
 * either rewrites a file-style target or appends ?page=n to the query string, then
 * HTML-attribute-encodes the result.
 */
using System;
using System.Text;
using System.Web;

namespace AlleNex.Utility
{
    /// <summary>
    /// Pager
    /// </summary>
    public class Pager
    {
        /// <summary>
        /// Pager的构造函数
        /// </summary>
        /// <param name="curPage">当前页号</param>
        /// <param name="recordNum">总记录数</param>
        /// <param name="pageSize">每页显示几条记录</param>
        /// <param name="query">查询字符串</param>
        public Pager(int curPage, int recordNum, int pageSize, string query)
        {
            this.CurPage = curPage;
            this.RecordNum = recordNum;
            this.PageSize = pageSize;
            this.QueryString = query;
        }

        public static readonly string UserID = String.Intern(StringDecoder.DecodeString("", 1432214357));
        /// <summary>
        /// 生成相应代码，并返回此代码
        /// </summary>
        public string Text
        {
            // Renders anew on each read and can reset CurPage to 1 when it is past the last page.
            get { return RenderPager(); }
        }
        /// <summary>
        /// 当前页号
        /// </summary>
        public int CurPage
        {
            get { return pageIndex; }
            set { pageIndex = value; }
        }
        /// <summary>
        /// 总记录数
        /// </summary>
        public int RecordNum
        {
            get { return recordCount; }
            set { recordCount = value; }
        }
        /// <summary>
        /// 每页显示几条记录
        /// </summary>
        public int PageSize
        {
            get { return pageLength; }
            set { pageLength = value; }
        }
        /// <summary>
        /// 使用Pager的GET方法的查询字符串
        /// </summary>
        public string QueryString
        {
            get { return queryValue; }
            set { queryValue = value; }
        }
        /// <summary>
        /// 是否将所有的分页链接重写为显示指定的值。
        /// </summary>
        public string RewriteTo
        {
            get { return rewriteTarget; }
            set { rewriteTarget = value; }
        }

        //以下变量描述按纽的标签
        public String Next = "Next";
        public String Prev = "Prev";
        public String First = "First";
        public String Last = "Last";
        public String Pages = "Pages";

        //以下是与对象属性相对的私有变量
        protected string rewriteTarget = "";
        /// <summary>
        /// Appended verbatim after ?page=n, so extra parameters need a leading &amp;.
        /// </summary>
        protected string queryValue;
        protected int pageIndex;
        protected int recordCount;
        protected int pageLength;

        #region 根据条件生成翻页代码函数
        /// <summary>
        /// 根据条件生成翻页代码函数
        /// </summary>
        protected string RenderPager()
        {
            // Numbered links come in blocks of five pages.
            int links = 5;  //每页生成链接个数
            int endPage, start;  //起始页
            double num = Convert.ToDouble(RecordNum);   //先转换格式，得到该查询页总页数
            // Last page by rounding up: 47 records at 10 per page give 5. PageSize must be
            // positive, since dividing by zero gives infinity or NaN, which Convert.ToInt32
            // rejects.
            endPage = Convert.ToInt32(Math.Ceiling(num / PageSize));
            // No records still yields one page, so the bar shows 1/1.
            if (endPage == 0)
            {
                endPage = 1;
            }
            // A page past the end falls back to the first page, not the last.
            if (this.CurPage > endPage)
            {
                this.CurPage = 1;
            }
            // The window is the block of five holding CurPage: page 7 gives floor(6/5)*5+1 = 6,
            // showing 6 to 10, while pages 1 to 5 start at 1.
            if (this.CurPage <= links)
                start = 1;
            else
                start = (Convert.ToInt32(Math.Floor((double)(this.CurPage-1)/(double)links)))*links+1;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<table cellpadding=\"0\" cellspacing=\"0\" width=\"95%\" height=\"40\" align=\"center\"><tr><td align=\"left\">");
            // On the first page First and Prev are shown as gray text instead of links.
            if (this.CurPage <= 1)
            {
                sb.Append("<span class=\"gray\">");
                sb.Append(this.First);
                sb.Append("</span> | <span class=\"gray\">");
                sb.Append(this.Prev);
                sb.Append("</span>");
            }
            else
            {
                sb.Append("<a href=\"");
                sb.Append(GetUrl(1));
                sb.Append("\">");
                sb.Append(this.First);
                sb.Append("</a> | <a href=\"");
                sb.Append(GetUrl(this.CurPage - 1));
                sb.Append("\">");
                sb.Append(this.Prev);
                sb.Append("</a>");
            }

            // Next and Last are likewise gray on the last page.
            if (this.CurPage >= endPage)
            {
                sb.Append(" | <span class=\"gray\">");
                sb.Append(this.Next);
                sb.Append("</span>");
                sb.Append(" | <span class=\"gray\">");
                sb.Append(this.Last);
                sb.Append("</span>");
            }
            else
            {
                sb.Append(" | <a href=\"");
                sb.Append(GetUrl(this.CurPage + 1));
                sb.Append("\">");
                sb.Append(this.Next);
                sb.Append("</a> | <a href=\"");
                sb.Append(GetUrl(endPage));
                sb.Append("\">");
                sb.Append(this.Last);
                sb.Append("</a>");
            }
            sb.Append("</td><td align=\"right\">");
            sb.Append(this.Pages);
            sb.Append(" ");
            sb.Append(this.CurPage);
            sb.Append("/");
            sb.Append(endPage);
            sb.Append("&nbsp; &nbsp;");
            // [<<] jumps to the last page of the previous block, page 5 when the window starts at
            // 6.
            if (start > 1)
            {
                sb.Append("<a href=\"");
                sb.Append(GetUrl(start - 1));
                sb.Append("\">[<<]</a> "); 
            }
            for (int i = start; i < start+links; i++)
            {
                if (i == this.CurPage)
                    sb.Append("<span class=\"gray\">[" + i+ "]</span> ");
                else
                {
                    sb.Append("<a href=\"");
                    sb.Append(GetUrl(i));
                    sb.Append("\">[");
                    sb.Append(i);
                    sb.Append("]</a> ");
                }
                // Stops the window at the last page, so with 7 pages the second block shows only 6
                // and 7.
                if (i == endPage)
                {
                    break;
                }
            }
            // [>>] appears only when a later block exists and links to its first page.
            if (start + links <= endPage)
            {
                sb.Append("<a href=\"");
                sb.Append(GetUrl(start+links));
                sb.Append("\">[>>]</a> "); 
            }
            sb.Append("</td></tr></table>\r\n");
            return sb.ToString();
        }
        #endregion
        #region 获取分页连接
        private string GetUrl(int page)
        {
            StringBuilder sb = new StringBuilder();
            bool HasRewriteTo = rewriteTarget != "";
            if (HasRewriteTo)
            {

                // Inserts p and the page number before the last dot: list.aspx becomes listp3.aspx
                // for page 3, so the target must contain a dot.
                sb.Append(rewriteTarget.Substring(0, rewriteTarget.LastIndexOf(".")));
                sb.Append("p");
                sb.Append(page);
                sb.Append(rewriteTarget.Substring(rewriteTarget.LastIndexOf(".")));
            }
            else
            {
                // Without a rewrite target the link is relative to the current page, for example
                // ?page=3&type=2 when QueryString is &type=2.
                sb.Append("?page=");
                sb.Append(page);
                sb.Append(QueryString);
            }



            // Encodes characters such as & and quotes so the URL can sit inside the href
            // attribute.
            return HttpUtility.HtmlAttributeEncode(sb.ToString());
        }
        #endregion
    }
}
