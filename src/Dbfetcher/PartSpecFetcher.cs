/*
 * Serves top-level parts. rootFetch runs the part's sql after QueryParams.Format builds the query
 * text, and feeds the whole result to each multiple_fields child. Each child appends its grouped
 * records to the shared answer list. rootCountFetch runs sql_count and reads the first cell of the
 * first row as the count.
 */
using AlertViewerApi.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Web;

namespace Dbfetcher
{
    class PartSpecFetcher : AbstractPartSpecFetcher
    {

        public PartSpecFetcher(Newtonsoft.Json.Linq.JToken token, FullSpecFetcher root, String name, GlobalLoggerNs.GlobalLogger logobj) : base(token, root, name, logobj)
		{
			
		}

        public void rootFetch(DbConnection conn, QueryParams qp, List<object> answer, bool csv, externalConfigData ecdata = null)
        {
            var dbdict = new DbQueryDictFetcher(conn, omit_error);
            DataTable data = dbdict.fetchDataFromQuery(qp.Format(sql, ecdata));
            foreach (var mfield in multiple_fields)
			{
				mfield.Value.multipleFetch(data, answer, csv);
			}
		}

		public long rootCountFetch(DbConnection conn, QueryParams qp, externalConfigData ecdata = null)
		{
            // A part without sql_count adds zero to the total.
            if (sql_count == null)
            {
                GlobalLoggerNs.GlobalLogger.log("Omitting count due to null configuration", GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                return 0;
            }
			var dbdict = new DbQueryDictFetcher(conn, omit_error);
			DataTable ddc = dbdict.fetchDataFromQuery(qp.Format(sql_count, ecdata));
            if (ddc.Rows.Count == 0)
            {
                return 0;
            }
            GlobalLoggerNs.GlobalLogger.log(ddc.Rows[0][0].ToString(), GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
            // The first cell must be integer text; a null cell or any other text makes long.Parse
            // throw.
            return long.Parse(ddc.Rows[0][0].ToString());
		}
    }
}
