/*
 * Turns one JSON spec node into a tree of fetchers that reshape DataTable rows into nested
 * dictionaries and lists. The constructor reads the node's optional settings. It also builds child
 * PartSpecFetcher objects for multiple_fields, list_fields and unique_fields, and every child
 * shares the same FullSpecFetcher root. multipleFetch groups rows by the key column and calls
 * uniqueFetch once per group. uniqueFetch fills one dictionary from its rows, then recurses into
 * the children and asks the root for external parts. Value transforms are public FetchMaps
 * methods, looked up by name through reflection and invoked on this instance's fetch_maps.
 */
using Fetchmaps;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using static GlobalLoggerNs.GlobalLogger;


namespace Dbfetcher
{
    /// <summary>
    /// Base for every part fetcher: there is one instance per spec node, and its children sit in
    /// the three PartSpecFetcher dictionaries, so specs can nest.
    /// </summary>
    class AbstractPartSpecFetcher
    {
		/// <summary>
		/// Column that splits rows into records in multipleFetch; a node used there without it
		/// throws FetchException.
		/// </summary>
		protected String key;
		/// <summary>
		/// Query texts read only by the subclasses: sql returns rows and sql_count returns a total.
		/// </summary>
		protected String sql;
		protected String sql_count;
		protected string entity_name;
		/// <summary>
		/// Child fetchers keyed by output name. multiple_fields produce lists of records,
		/// list_fields produce lists of each record's first value, and unique_fields produce one
		/// nested dictionary.
		/// </summary>
		protected Dictionary<String, PartSpecFetcher> multiple_fields;
        protected Dictionary<string, PartSpecFetcher> unique_fields;
        protected Dictionary<string, PartSpecFetcher> list_fields;
        protected Dictionary<String, ExternalField> external_fields;
        protected Dictionary<String, TextField> text_fields;
		protected List<string> json_fields;
		protected List<Field> fields;
		/// <summary>
		/// Fields whose output key is read per row from the column named by Field.name instead of
		/// being fixed.
		/// </summary>
		protected List<Field> dynamicpairfields;
        /// <summary>
        /// Columns left out of the whole-row copy; a non-null list is what turns that copy on.
        /// </summary>
        protected List<string> fullcopyignore;
        protected FullSpecFetcher fullspec;

		protected GlobalLoggerNs.GlobalLogger logger;
        /// <summary>
        /// Null means the node runs in both CSV and non-CSV fetches; true or false restricts it to
        /// that mode.
        /// </summary>
        protected bool? is_csv;
        protected bool omit_error;
        protected Fetchmaps.FetchMaps fetch_maps;

        public AbstractPartSpecFetcher(JToken token, FullSpecFetcher root, String name, GlobalLoggerNs.GlobalLogger logobj)
		{
			fullspec = root;
			logger = logobj;
			entity_name = name;
            multiple_fields = new Dictionary<string, PartSpecFetcher>();
            list_fields = new Dictionary<string, PartSpecFetcher>();
            unique_fields = new Dictionary<string, PartSpecFetcher>();
            fields = new List<Field>();
			dynamicpairfields = new List<Field>();
			// text_fields and json_fields stay null when absent and are checked before use, while
			// external_fields defaults to an empty dictionary so its loop does nothing.
			text_fields = null;
            if (token.SelectToken("omit_error") != null && token.SelectToken("omit_error").ToObject<bool>())
            {
                omit_error = true;
            }
			var el = token.SelectToken("key");
            if (el != null)
            {
                key = el.Value<String>();
            }
			el = token.SelectToken("sql");
			if (el != null)
			{
				sql = el.Value<String>();
            }
            el = token.SelectToken("sql_count");
            if (el != null)
            {
                sql_count = el.Value<String>();
            }
            el = token.SelectToken("fields");
			if (el != null)
			{
			  foreach (var field in el.Value<JArray>())
			  {
					fields.Add(field.ToObject<Field>());
			  }
			}
			el = token.SelectToken("dynamicpairfields");
			if (el != null)
			{
				foreach (var field in el.Value<JArray>())
				{
					dynamicpairfields.Add(field.ToObject<Field>());
				}
			}
			el = token.SelectToken("text_fields");
            if (el != null)
            {
                text_fields = el.ToObject<Dictionary<String, TextField>>();
            }
			el = token.SelectToken("json_fields");
			if (el != null)
			{
				json_fields = el.ToObject<List<string>>();
			}
			el = token.SelectToken("external_fields");
			if (el != null)
			{
				external_fields = el.ToObject<Dictionary<String, ExternalField>>();
			}
            else
            {
                external_fields = new Dictionary<String, ExternalField>();
            }
			// Each child gets the same root and logger, so external fields at any depth resolve
			// through one FullSpecFetcher.
			el = token.SelectToken("multiple_fields");
			if (el != null)
			{
				foreach(var mf in el.Value<JObject>())
				{
					multiple_fields.Add(mf.Key, new PartSpecFetcher(mf.Value, root, mf.Key, logger));
				}
			}
			el = token.SelectToken("list_fields");
			if (el != null)
			{
				foreach (var mf in el.Value<JObject>())
				{
					list_fields.Add(mf.Key, new PartSpecFetcher(mf.Value, root, mf.Key, logger));
				}
			}
			el = token.SelectToken("unique_fields");
            if (el != null)
            {
                foreach (var uf in el.Value<JObject>())
                {
                    unique_fields.Add(uf.Key, new PartSpecFetcher(uf.Value, root, uf.Key, logger));
                }
            }
            is_csv = null;
            el = token.SelectToken("is_csv");
            if (el != null)
            {
                is_csv = el.Value<bool>();
            }
            // The spec key full_copy fills fullcopyignore: its presence enables the copy and its
            // entries name the columns to skip.
            el = token.SelectToken("full_copy");
            if (el != null)
            {
                fullcopyignore = el.ToObject<List<string>>();
            }

            fetch_maps = new FetchMaps();
        }

        /// <summary>
        /// Appends one record per group of equal key values. Example: key values 1, 1, 2 and null
        /// give three groups; the null group is dropped, so two entries are added.
        /// </summary>
        public void multipleFetch(DataTable data, List<object> answer, bool csv, bool unpack = false)
        {
            if (key == null)
            {
                throw new FetchException(string.Format("No key in multiple_fetch construction {0}", entity_name));
            }
            var grouped_rows = data.AsEnumerable().GroupBy(x => x[key]);
			foreach (var grdt in grouped_rows)
			{
				// Groups are never empty, so CopyToDataTable succeeds and Rows[0] exists.
				DataTable gdt = grdt.CopyToDataTable();
				if (!gdt.Rows[0][key].GetType().Equals(typeof(DBNull))) {
					Dictionary<string, object> mf_answer = new Dictionary<string, object>();
                    // With unpack set, only the first value of each record is kept, and a record
                    // that came out empty adds nothing.
                    if (unpack)
                    {
                        uniqueFetch(gdt, mf_answer, csv);
                        if (mf_answer.Count > 0)
                        {
                            answer.Add(mf_answer.Values.First());
                        }
                    }
                    else {
                        // The dictionary is added before it is filled, and it stays in the list
                        // even if uniqueFetch writes nothing, for example on a CSV mode mismatch.
                        answer.Add(mf_answer);
                        uniqueFetch(gdt, mf_answer, csv);
                    }
                }
            }
        }

        /// <summary>
        /// Fills answer in a fixed order: text, JSON, plain and pair fields, the full copy, then
        /// unique, multiple, list and external children. A later step overwrites a key written
        /// earlier. Plain and external fields read data.Rows[0], so they need at least one row.
        /// </summary>
        public void uniqueFetch(DataTable data, Dictionary<string, object> answer, bool csv)
        {
            // A mode mismatch leaves answer untouched, and a unique_fields parent then removes the
            // empty entry.
            if (is_csv != null && is_csv != csv)
            {
                return;
            }
            if (text_fields != null)
			{
				foreach (var rtf in text_fields) {
					var rtf_pieces = new List<string> { };
					foreach (DataRow rd in data.Rows) {
						var rtf_sub_pieces = new List<string> { };
						// This key is the loop variable over the text field's columns; it hides
						// the grouping key field.
						foreach(var key in rtf.Value.keys) {
							if (!rd[key].GetType().Equals(typeof(DBNull))) {
								string rtf_piece = String.Format("{0}", rd[key]).Trim();
								// In row mode, a row's values are joined by spaces into one piece;
								// otherwise each value is its own piece. Example: keys a and b,
								// two rows with a=x and b=y, separator '|'. Row mode gives 'x y';
								// other modes give 'x|y' once duplicates are removed.
								if (rtf.Value.mode == "row") {
									rtf_sub_pieces.Add(rtf_piece);
								} else {
									rtf_pieces.Add(rtf_piece);
								}
							}
						}
						if (rtf.Value.mode == "row") {
							rtf_pieces.Add(String.Join(" ", rtf_sub_pieces));
						}
					}
					
					var earr = new List<string>();
					// Distinct keeps first-seen order unless sort is set later, and empty pieces
					// are skipped.
					foreach (var str in rtf_pieces.Distinct())
					{
						if (str != "") {
							string nstr = str;
							nstr = String.Join(" ", nstr.Split(new string[] { rtf.Value.separator }, StringSplitOptions.None));
							nstr = String.Join(",", nstr.Split(new string[] { ";" }, StringSplitOptions.None));
							nstr = String.Join("'", nstr.Split(new string[] { "\""}, StringSplitOptions.None));
							nstr = String.Join(" ", nstr.Split(new string[] { "\n" }, StringSplitOptions.None));
							nstr = String.Join(" ", nstr.Split(new string[] { "\t" }, StringSplitOptions.None));
							earr.Add(nstr);
						}
					}
					if (rtf.Value.sort)
					{
						earr.Sort();
					}
					string result = String.Join(rtf.Value.separator, earr.ToArray()).Trim();
					// A result that is empty after trimming writes no key.
					if (result != "")
					{
						answer[rtf.Key] = result;
					}
					
				}
			}

			// Only the first row is read, because json_found stops the row loop after one pass. A
			// property name repeated across columns keeps the last column's value, and text that
			// is not a JSON object raises FetchException.
			if (json_fields != null)
			{
				foreach(var rjf in json_fields)
				{
					bool json_found = false;
					foreach (DataRow rd in data.Rows)
					{
						if (json_found)
						{
							break;
						}
						foreach (string jsonf in json_fields)
						{
							if (!rd[jsonf].GetType().Equals(typeof(DBNull)))
							{
								string temp = rd[jsonf].ToString();
								try
								{
									JObject joresult = JObject.Parse(temp);
									foreach (var jj in joresult)
									{
										answer[jj.Key] = jj.Value;
									}
								}
								catch (Exception e)
								{
									throw new FetchException(String.Format("Unable to unpack JSON from field '{0}' with error: {1}", jsonf, e.Message));
								}
							}
						}
						json_found = true;
					}
				}
			}

			foreach (Field fld in fields)
			{
                // A field with is_csv set runs only in the matching mode.
                if (fld.is_csv != null && (csv != fld.is_csv))
                {
                    continue;
                }
				if (fld.source != null) {
					// A null source value is skipped unless keep_null is set. It is then mapped
					// only when run_map_null is set; otherwise DBNull is stored as is.
					if (fld.keep_null != null || !data.Rows[0][fld.source].GetType().Equals(typeof(DBNull)))
					{
						if (fld.map != null)
						{
							if (!data.Rows[0][fld.source].GetType().Equals(typeof(DBNull)) || fld.run_map_null != null)
							{
								try
								{
									// An unknown map name leaves mi null. The exception that
									// follows is rethrown as FetchException, like any exception
									// thrown by the map itself.
									MethodInfo mi = typeof(FetchMaps).GetMethod(fld.map);
									answer[fld.name] = mi.Invoke(fetch_maps, new[] { data.Rows[0][fld.source] });
								}
								catch (Exception e)
								{
									throw new FetchException(String.Format("Unable to apply map '{0}' to field '{1}' with error: {2}", fld.map, fld.source, e.Message));
								}
							}
							else
							{
								answer[fld.name] = data.Rows[0][fld.source];
							}
						}
						else
						{
							answer[fld.name] = data.Rows[0][fld.source];
						}
					}
				}
				// Multi-column fields give output only with a map, which receives the columns in
				// sources order. A null in any of them skips the field unless keep_null is set,
				// and this result overwrites one written from source.
				if (fld.sources != null)
				{
					bool stop = false;
					if (fld.keep_null == null)
					{
						foreach (var ffld in fld.sources)
						{
							stop |= data.Rows[0][ffld].GetType().Equals(typeof(DBNull));
						}
					}
					if (!stop && fld.map != null)
					{
						try
						{
							MethodInfo mi = typeof(FetchMaps).GetMethod(fld.map);
							var args = new object[fld.sources.Length];
							for (int i = 0; i < fld.sources.Length; i++)
							{
								args[i] = data.Rows[0][fld.sources[i]];
							}
							answer[fld.name] = mi.Invoke(fetch_maps, args);
						}
						catch (Exception e)
						{
							throw new FetchException(String.Format("Unable to apply map '{0}' to fields [{1}] with error: {2}", fld.map, string.Join(", ", fld.sources), e.Message));
						}
					}
				}
			}

			// Each row adds one entry keyed by the text of its pfld.name column, so rows with the
			// same text overwrite each other. Example: rows (name=color, value=red) and
			// (name=size, value=L), with source value, give color=red and size=L.
			foreach (Field pfld in dynamicpairfields)
			{
				if (pfld.is_csv != null && (csv != pfld.is_csv))
				{
					continue;
				}
				if (pfld.source != null)
				{
					foreach (DataRow rd in data.Rows)
					{
						if (pfld.keep_null != null || !rd[pfld.source].GetType().Equals(typeof(DBNull)))
						{
							if (pfld.map != null)
							{
								try
								{
									MethodInfo mi = typeof(FetchMaps).GetMethod(pfld.map);
									answer[rd[pfld.name].ToString()] = mi.Invoke(fetch_maps, new[] { rd[pfld.source] });
								}
								catch (Exception e)
								{
									throw new FetchException(String.Format("Unable to apply map '{0}' to field '{1}' with error: {2}", pfld.map, pfld.source, e.Message));
								}
							}
							else
							{
								answer[rd[pfld.name].ToString()] = rd[pfld.source];
							}
						}
					}
				}
				if (pfld.sources != null)
				{
					foreach (DataRow rd in data.Rows)
					{
						bool stop = false;
						if (pfld.keep_null == null)
						{
							foreach (var ffld in pfld.sources)
							{
								stop |= rd[ffld].GetType().Equals(typeof(DBNull));
							}
						}
						if (!stop && pfld.map != null)
						{
							try
							{
								MethodInfo mi = typeof(FetchMaps).GetMethod(pfld.map);
								var args = new object[pfld.sources.Length];
								for (int i = 0; i < pfld.sources.Length; i++)
								{
									args[i] = rd[pfld.sources[i]];
								}
								answer[rd[pfld.name].ToString()] = mi.Invoke(fetch_maps, args);
							}
							catch (Exception e)
							{
								throw new FetchException(String.Format("Unable to apply map '{0}' to fields [{1}] with error: {2}", pfld.map, string.Join(", ", pfld.sources), e.Message));
							}
						}
					}
				}
			}

            // Copies every non-null column of the first row except the listed ones, overwriting
            // same-named keys from the steps above.
            if (fullcopyignore != null && data.Rows.Count > 0)
            {
                foreach (DataColumn column in data.Columns)
                {
                    if (!fullcopyignore.Contains(column.ColumnName))
                    {
                        if (!data.Rows[0][column.ColumnName].GetType().Equals(typeof(System.DBNull)))
                        {
                            answer[column.ColumnName] = data.Rows[0][column.ColumnName];
                        }
                    }
                }
            }

            // Each unique child sees the same rows and writes into its own dictionary, which is
            // removed again if it stays empty.
            foreach (var ufield in unique_fields)
            {
                Dictionary<string, object> uf_answer = new Dictionary<string, object>();
                answer[ufield.Key] = uf_answer;
                ufield.Value.uniqueFetch(data, uf_answer, csv);
                if (uf_answer.Count == 0)
                {
                    answer.Remove(ufield.Key);
                }
            }

            // Each multiple child regroups these rows by its own key column into a fresh list.
            foreach (var mfield in multiple_fields)
			{
				answer[mfield.Key] = new List<object> { };
				mfield.Value.multipleFetch(data, (List<object>)answer[mfield.Key], csv);
			}

            foreach (var mfield in list_fields)
            {
                answer[mfield.Key] = new List<object> { };
                mfield.Value.multipleFetch(data, (List<object>)answer[mfield.Key], csv, true);
            }

            // Parameters are taken from the first row's columns named by the external field; the
            // root runs the named external part with them.
            foreach (var efield in external_fields)
			{
				var ep = new object[efield.Value.parameters.Length];
				for (int i = 0; i < efield.Value.parameters.Length; i++)
				{
					ep[i] = data.Rows[0][efield.Value.parameters[i]];
				}
				var res = (List<object>)fullspec.externalSubfetch(efield.Value.part, ep, csv);
				answer[efield.Key] = res;
			}
        }

    }
}
