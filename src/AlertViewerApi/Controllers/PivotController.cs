/*
 * Lists the pivot datasources and returns pivot results as CSV, delegating both to the shared
 * PivotService instance. Data requests also pass along the signed-in user's record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Microsoft.AspNet.Identity;
using System.Web.Http;
using AlertViewerApi.Models;
using System.Data.Entity;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using AlertViewerApi.Utilities;
using System.Threading;
using GlobalLoggerNs;

namespace AlertViewerApi.Controllers
{
    public class PivotController : BaseApiController
    {
        private PivotService pivotService;
        /// <summary>
        /// Looks up the current user by the OWIN identity's user id, after logging the user name.
        /// </summary>
        private UserReturnModel getUserReturnModel()
        {
            GlobalLogger.log("User: " + HttpContext.Current.GetOwinContext().Request.User.Identity.Name, LogLevel.Level.Warning, this);
            return FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
        }
        public PivotController()
        {
            pivotService = PivotService.getInstance();
        }

        // GET: api/v1/pivots
        [HttpGet]
        [Route("api/v1/pivots")]
        [Authorize]
        public IHttpActionResult
        Get()
        {
            return Ok( pivotService.getDatasources());
        }

        // GET: api/v1/pivots/{datasource}/data
        [HttpGet]
        [Route("api/v1/pivots/{datasource}/data")]
        [Authorize]
        public HttpResponseMessage GetData(string datasource)
        {
            // The en-GB culture makes float.Parse of "scale" read '.' as the decimal separator, so
            // "0.5" parses as one half.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");
            // Query keys must be unique, because ToDictionary throws on a repeated key. "func"
            // must be present, while rows, cols, scale and measure are optional.
            Dictionary<string, string> qp = Request.GetQueryNameValuePairs().ToDictionary(i => i.Key, i => i.Value);

            string function = qp["func"];
            // rows and cols are comma-separated field lists, so "rows=a,b" gives two row fields.
            // An absent or empty value gives an empty list, and scale defaults to 1.
            string[] rows = (qp.ContainsKey("rows") && !string.IsNullOrEmpty(qp["rows"])) ? qp["rows"].Split(',') : new string[0];
            string[] cols = (qp.ContainsKey("cols") && !string.IsNullOrEmpty(qp["cols"])) ? qp["cols"].Split(',') : new string[0];
            float scale = (qp.ContainsKey("scale") && !string.IsNullOrEmpty(qp["scale"])) ? float.Parse(qp["scale"]) : 1;
            string measure = "";
            if (qp.ContainsKey("measure"))
            {
                measure = qp["measure"];
            }

            // At least one row or column field is required.
            if (rows.Length == 0 && cols.Length == 0)
            {
                // return error
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            // A null stream from the service becomes a 404.
            System.IO.Stream outputStream = pivotService.getData(datasource, function, rows, cols, measure, scale, getUserReturnModel());
            if (outputStream == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StreamContent(outputStream);
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
            result.Content.Headers.ContentLength = outputStream.Length;
            return result;
        }
    }
}
