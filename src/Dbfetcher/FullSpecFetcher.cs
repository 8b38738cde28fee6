/*
 * Root of the fetcher tree. It builds a PartSpecFetcher per entry under parts and an
 * ExternalPartSpecFetcher per entry under external_parts, passing itself as root so nested
 * external fields can call back. fetch runs each part not named in the parts-blacklist app setting
 * and collects the rows. It then either merges rows sharing the value at json_key or converts each
 * row to a JToken. fetchCount sums the part counts in the same way, and the connection from the
 * latest of these calls is kept for externalSubfetch.
 */
using AlertViewerApi.Utilities;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Linq;

namespace Dbfetcher
{
	class FullSpecFetcher
	{
		private Dictionary<string, PartSpecFetcher> parts;
		private Dictionary<string, ExternalPartSpecFetcher> external_parts;
		private List<string> parts_blacklist;
		private DbConnection cur_conn;
		private GlobalLoggerNs.GlobalLogger logger;

		public FullSpecFetcher(JToken token, GlobalLoggerNs.GlobalLogger logobj)
		{	
			if (System.Web.Configuration.WebConfigurationManager.AppSettings["parts-blacklist"] != null)
			{
				// The setting is split on commas without trimming, so 'a, b' blocks 'a' and ' b'.
				parts_blacklist = new List<string>(System.Web.Configuration.WebConfigurationManager.AppSettings["parts-blacklist"].Split(','));
			}
			else
			{
				parts_blacklist = new List<string> { };
			}

			parts = new Dictionary<string, PartSpecFetcher>();
			logger = logobj;
			external_parts = new Dictionary<string, ExternalPartSpecFetcher>();
			var ret_tokens = token.SelectToken("parts");

			// parts is required here; external_parts below is optional.
			foreach (var part in ret_tokens.Value<JObject>())
			{
				parts.Add(part.Key, new PartSpecFetcher(part.Value, this, part.Key, logger));
			}

			ret_tokens = token.SelectToken("external_parts");
			if (ret_tokens != null)
			{
				foreach (var part in ret_tokens.Value<JObject>())
				{
					external_parts.Add(part.Key, new ExternalPartSpecFetcher(part.Value, this, part.Key, logger));
				}
			}

		}

		public List<object> fetch(DbConnection conn, QueryParams qp, bool csv, String json_key = null, externalConfigData ecdata = null)
		{
			// Stored for externalSubfetch, which nested external fields call while this fetch
			// runs.
			cur_conn = conn;
			var all_rows = new List<object> { };
			foreach (var part in parts)
			{
				if (!parts_blacklist.Contains(part.Key))
				{
					part.Value.rootFetch(conn, qp, all_rows, csv, ecdata);
				}
				else
				{
					GlobalLoggerNs.GlobalLogger.log("Ignoring blacklisted part: " + part.Key, GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
				}
			}
			
			var final_rows = new List<object> { };
			// Rows sharing the text at the json_key path are merged into the first of them, with
			// arrays combined without duplicates. Every row must contain that path. Example: two
			// rows with id 7 whose tags are [a] and [a, b] become one row with tags [a, b].
			if (json_key != null)
			{
				var jk_arr = new Dictionary<string, object> { };
				for (int i = 0; i < all_rows.Count; i++)
				{
					var itm = all_rows[i];
					var jitm = JToken.FromObject(itm);
					var key = jitm.SelectToken(json_key).ToString();
					if (jk_arr.ContainsKey(key))
					{
						jk_arr[key] = merge(JToken.FromObject(jk_arr[key]), jitm).ToObject<object>();
					}
					else
					{
						jk_arr[key] = itm;
					}
				}
				foreach(var val in jk_arr.Values)
				{
					final_rows.Add(val);
				}
			}
			else
			{
				foreach (var val in all_rows)
				{
					final_rows.Add(JToken.FromObject(val));
				}
			}
			return final_rows;
		}

		public long fetchCount(DbConnection conn, QueryParams qp, externalConfigData ecdata = null)
		{
			cur_conn = conn;
			long total_count = 0;
			foreach (var part in parts)
			{
				if (!parts_blacklist.Contains(part.Key))
				{
					total_count += part.Value.rootCountFetch(conn, qp, ecdata);
				}
			}
			return total_count;
		}

		public object externalSubfetch(string external_part, object[] parameters, bool csv)
		{
			// An unknown part name throws KeyNotFoundException.
			return external_parts[external_part].rootFetch(cur_conn, parameters, csv);
		}

		/// <summary>
		/// Merges changes into item in place; if either is not a JSON object, item comes back
		/// unchanged.
		/// </summary>
		private JToken merge(JToken item, JToken changes)
		{
			try
			{
				(item as JObject).Merge(changes as JObject, new JsonMergeSettings{MergeArrayHandling = MergeArrayHandling.Union});
			}
			catch (Exception)
			{

			}

			return item;
		}

	}
}
