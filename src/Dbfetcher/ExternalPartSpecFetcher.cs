/*
 * Fetches rows for external parts in one of two ways. Online, it runs the part's sql with the
 * caller's parameters substituted. In offline mode, it loads one query's result once and serves
 * groups of it from memory, keyed by the split columns. The two comparers let DataRow and object[]
 * act as grouping and dictionary keys by comparing column values or array elements in order.
 * Either way, the selected rows pass through each multiple_fields child into one list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using static GlobalLoggerNs.GlobalLogger;

namespace Dbfetcher
{
	class OfflineModeDesc
	{
		public string sql;
		public string[] split;

		public OfflineModeDesc()
		{

		}
	}

	/// <summary>
	/// Two rows are equal when their values in the named columns match in order under object
	/// Equals. The hash ORs those values' hashes, so equal rows hash alike.
	/// </summary>
	public class ExternalEqualityComparer : IEqualityComparer<DataRow>
	{
		private object[] parameters;

		public ExternalEqualityComparer(object[] pars)
		{
			parameters = pars;
		}

		public bool Equals(DataRow x, DataRow y)
		{
			var fxarr = new object[parameters.Length];
			var fyarr = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				fxarr[i] = x[(string)parameters[i]];
				fyarr[i] = y[(string)parameters[i]];
			}
			return fxarr.SequenceEqual(fyarr);
		}

		public int GetHashCode(DataRow x)
		{
			var code = 0;
			for (int i = 0; i < parameters.Length; i++)
			{
				code = code | x[(string)parameters[i]].GetHashCode();
			}
			return code;

		}
	}

	/// <summary>
	/// Compares arrays element by element, so a lookup array must hold values of the same runtime
	/// types as the stored keys; for example, an int 5 does not match a long 5.
	/// </summary>
	public class ExternalDictSearchComparer : IEqualityComparer<object[]>
	{
		public bool Equals(object[] x, object[] y)
		{
			return x.SequenceEqual(y);
		}

		public int GetHashCode(object[] x)
		{
			int code = 0;
			foreach (var v in x)
			{
				code |= v.GetHashCode();
			}
			return code;
		}
	}

	class ExternalPartSpecFetcher : AbstractPartSpecFetcher
	{

		private OfflineModeDesc offline;
		/// <summary>
		/// Groups of the offline query's rows keyed by their split column values, built once and
		/// then read without the lock.
		/// </summary>
		private Dictionary<object[], DataTable> offline_data;
		private bool initiated;
		private readonly System.Object ep_Lock = new System.Object();

		public ExternalPartSpecFetcher(Newtonsoft.Json.Linq.JToken token, FullSpecFetcher root, String name, GlobalLoggerNs.GlobalLogger logobj) : base(token, root, name, logobj)
		{
			var offlinetoken = token.SelectToken("offline_mode");
			if (offlinetoken != null)
			{
				offline = offlinetoken.ToObject<OfflineModeDesc>();
			}
		}

		public object rootFetch(DbConnection conn, object[] parameters, bool csv)
		{
			var all_rows = new List<object> { };
			var dbdict = new DbQueryDictFetcher(conn, omit_error);
			DataTable data;
			if (offline != null)
			{
				if (!initiated)
				{
					// Checking initiated again inside the lock keeps concurrent first calls from
					// loading twice; the flag is set only after the dictionary is filled.
					lock(ep_Lock)
                    {
						if (!initiated)
						{
							var sel_all_data = dbdict.fetchDataFromQuery(offline.sql);
							offline_data = new Dictionary<object[], DataTable>(new ExternalDictSearchComparer());

							IEqualityComparer<DataRow> ovr = new ExternalEqualityComparer(offline.split);

							var grouped_rows = sel_all_data.AsEnumerable().GroupBy(x => x, ovr);
							foreach (var grdt in grouped_rows)
							{
								DataTable gdt = grdt.CopyToDataTable();
								var fgdt = gdt.Rows[0];
								var fnewpars = new object[offline.split.Length];
								for (int i = 0; i < offline.split.Length; i++)
								{
									fnewpars[i] = fgdt[offline.split[i]];
								}

								offline_data[fnewpars] = gdt;
							}
							initiated = true;
						}
					}
					
				}
				// Parameters with no matching group yield an empty list.
				if (offline_data.ContainsKey(parameters))
				{
					data = offline_data[parameters];
				}
				else
				{
					return all_rows;
				}
			}
			else
			{
				// Parameters fill the {0}, {1} placeholders of sql in order; for example, '...
				// where id = {0}' with [42] becomes '... where id = 42'.
				data = dbdict.fetchDataFromQuery(string.Format(sql, parameters));

			}
			foreach (var mfield in multiple_fields)
			{
				mfield.Value.multipleFetch(data, all_rows, csv);
			}
			return all_rows;
		}
		
    }
}
