/*
 * Implements item-based paging over HTTP headers for Web API actions. WithPagingAttribute parses
 * the Range-Unit and Range request headers into a PagingProperties, defaulting to the first
 * page-size items from configuration, and stores it as an action argument.
 * PartialNegotiatedContentResult then clamps the range to the total and answers 206, 204 or 406
 * with a matching Content-Range header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Net;

namespace AlertViewerApi.Utilities.Pagination
{
    public class PagingProperties
    {
        public PagingProperties()
        {
            From = 0;
            int pageSize = 0;
            // With page-size 20, the default window is items 0 to 19; a missing or non-numeric
            // setting leaves To at 0, which is a window of one item.
            if (Int32.TryParse(WebConfigurationManager.AppSettings["page-size"], out pageSize))
                To = pageSize - 1;
        }

        public int From { get; set; }
        public int To { get; set; }

        // Пoпытка интерпретации по "by design"
        public int Page { get { return To / Size + 1; } }
        /// <summary>
        /// Size counts both ends inclusively, and Page above counts from 1: From 20, To 39 gives
        /// Size 20 and Page 39/20+1 = 2.
        /// </summary>
        public int Size { get { return To - From + 1; } }

    }

    public  class PartialNegotiatedContentResult<T> : System.Web.Http.Results.OkNegotiatedContentResult<T>
    {
        private readonly int _from;
        private readonly int _to;
        private readonly int _totalCount;

        public PartialNegotiatedContentResult(T content, ApiController controller, int requestedFrom, int requestedTo, int totalCount)
            : base(content, controller)
        {
            this._from = requestedFrom;
            this._to = requestedTo;
            this._totalCount = totalCount;

            // An end past the last item is pulled back, so a range of 0-49 with 30 items becomes
            // 0-29; with a total of 0, no clamping happens.
            if (this._to >= _totalCount && _totalCount > 0)
                _to = _totalCount - 1;
        }

        public async override Task<HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.ExecuteAsync(cancellationToken);
            // An empty or out-of-range window gets 406 with a zero-length Content-Range; for
            // example, requesting 30-49 of 30 items clamps to 30-29 and lands here.
            if (_to < _from || _from > _totalCount)
            {
                response.StatusCode = HttpStatusCode.NotAcceptable;
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(0);
            }
            else if (_totalCount > 0)
            {
                // For the clamped example, Content-Range reads items 0-29/30.
                // Access-Control-Expose-Headers lets browser scripts from other origins read both
                // paging headers.
                response.StatusCode = HttpStatusCode.PartialContent;

                var contentRange = new ContentRangeHeaderValue(_from, _to, _totalCount);
                response.Content.Headers.ContentRange = contentRange;

                response.Content.Headers.ContentRange.Unit = "items";
                response.Content.Headers.Add("Range-Unit", "items");
                response.Content.Headers.Add("Access-Control-Expose-Headers", "Content-Range,Range-Unit");
            }
            else
            {
                // Reached when the total is 0 and the window is otherwise valid, for example 0-19
                // of 0 items.
                response.StatusCode = HttpStatusCode.NoContent;
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(0);
            }
            return response;
        }
    }

    public class WithPagingAttribute : ActionFilterAttribute
    {
        readonly string _paramName;
        public WithPagingAttribute(string paramName = "paging")
        {
            _paramName = paramName;
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            PagingProperties paging = IncomingPagingProperties(actionContext.Request.Headers);
            // The action parameter with this name receives the parsed paging, replacing any value
            // bound to it before.
            actionContext.ActionArguments[_paramName] = paging;
        }

        static readonly Regex _rangeRegex = new Regex(@"(?<from>\d+)-(?<to>\d*)", RegexOptions.Compiled);

        static PagingProperties IncomingPagingProperties(HttpRequestHeaders headers)
        {
            PagingProperties pp = new PagingProperties();
            IEnumerable<string> rangeUnits;
            IEnumerable<string> rangeValues;
            // Only the first value of each header is read, and Range is ignored unless Range-Unit
            // is items in any letter case. Range 10-19 gives From 10 and To 19, while Range 10-
            // keeps the configured default To.
            if (headers.TryGetValues("Range-Unit", out rangeUnits) &&
                rangeUnits.First().Equals("items", StringComparison.OrdinalIgnoreCase))
            {
                if (headers.TryGetValues("Range", out rangeValues))
                {
                    Match match = _rangeRegex.Match(rangeValues.First());
                    if (!String.IsNullOrWhiteSpace(match.Groups["from"].Value))
                    {
                        pp.From = int.Parse(match.Groups["from"].Value);
                    }
                    if (!String.IsNullOrWhiteSpace(match.Groups["to"].Value))
                    {
                        pp.To = int.Parse(match.Groups["to"].Value);
                    }
                }
            }
            return pp;
        }

    }

}
