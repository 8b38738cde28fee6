using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AlertViewerApi.Utilities.QueryAdapters
{
  /// <summary>
  /// Post sorter that provides sorting after fetching the data
  /// </summary>
  internal class Postsorter
  {
    private JObject inner_common_spec;

    /// <summary>
    /// Constructs the data sorter
    /// </summary>
    /// <param name="common_spec">
    /// Configuration of the pagination
    /// </param>
    public Postsorter(JObject common_spec)
    {
      this.inner_common_spec = common_spec;
    }

    /// <summary>
    /// Sorts the data according to the input format and configuration
    /// </summary>
    /// <param name="fmt">
    /// The input format, same as described in the documentation
    /// </param>
    /// <param name="data">
    /// The data to be sorted
    /// </param>
    /// <returns>
    /// An array of objects, the same as the input data
    /// </returns>
    public object[] sort(string fmt, object[] data)
    {
      // With no common spec the input array is returned unsorted, as the same instance.
      if (this.inner_common_spec == null)
      {
        return data;
      }

      // default_key is required. fmt has the form "key:dir;min:max", and an empty key part falls
      // back to this default.
      string key = this.inner_common_spec.SelectToken("default_key").Value<string>();
      string[] param = fmt.Split(';');

      bool desc = false;

      if (this.inner_common_spec.SelectToken("default_key_desc") != null)
      {
        desc = this.inner_common_spec.SelectToken("default_key_desc").Value<bool>();
      }

      if (param[0].Trim() != "")
      {
        string[] ss = param[0].Split(':');
        key = ss[0];
        // Only "-1" means descending; any other direction value sorts ascending.
        desc = ss[1] == "-1";
      }

      if (!desc)
      {
        // Each object is converted to a JToken to read the key, and objects without the member
        // sort by a null key.
        return data.OrderBy(obj => JToken.FromObject(obj).SelectToken(key)).ToArray();
      }
      else
      {
        return data.OrderByDescending(obj => JToken.FromObject(obj).SelectToken(key)).ToArray();
      }
    }
  }

  /// <summary>
  /// Pagination adapter based on SQL expressions
  /// The data will not be fed into the serializer YET
  /// </summary>
  internal class PaginationAdapter
  {
    private JObject inner_spec;
    private JObject inner_common_spec;
    private string id_key;

    /// <summary>
    /// Constructs the data pagination adapter
    /// </summary>
    /// <param name="spec">
    /// Configuration of different orders
    /// </param>
    /// <param name="common_spec">
    /// Configuration of the pagination
    /// </param>
    /// <param name="id_json_key">
    /// Secondary JSON member name for ordering
    /// </param>
    public PaginationAdapter(JObject spec, JObject common_spec, string id_json_key = null)
    {
      this.inner_spec = spec;
      this.inner_common_spec = common_spec;
      this.id_key = id_json_key;
    }

    /// <summary>
    /// Gets the actual OqlQuery appended Pagination expression (e.g. 'ORDER BY NAME asc OFFSET 20 FETCH NEXT 10 ROWS ONLY')
    /// </summary>
    /// <param name="fmt">
    /// The input format string described in the documentation
    /// </param>
    /// <returns>
    /// The resulting SQL expression
    /// </returns>
    public string getExpr(string fmt)
    {
      // If discard_maps is present, whatever its value, no ordering or paging is applied.
      if (this.inner_spec["discard_maps"] != null)
      {
        return "";
      }
      
      JObject maps = (JObject)this.inner_spec["maps"];

      if (maps == null)
      {
        throw new ArgumentException("No maps provided in pagination config");
      }

      // default_key must name an entry in maps, which maps JSON member names to SQL column
      // expressions.
      string value = maps[this.inner_common_spec.SelectToken("default_key").Value<string>()].Value<string>();
      bool desc = false;

      if (this.inner_common_spec.SelectToken("default_key_desc") != null)
      {
        desc = this.inner_common_spec.SelectToken("default_key_desc").Value<bool>();
      }

      string[] param = fmt.Split(';');

      string order = "";

      if (desc)
      {
        order = " desc ";
      }

      if (param[0].Trim() != "")
      {
        string[] ss = param[0].Split(':');
        string json_col = ss[0];
        // An unknown column keeps the default column, but the requested direction still applies.
        if (maps[json_col] != null)
        {
          value = maps[json_col].Value<string>();
        }
        if (ss[1] == "-1")
        {
          order = " desc ";
        }
        else
        {
          order = "";
        }
      }

      // min and max are inclusive zero-based row positions. For example, "20:29" gives offset 20
      // and fetch 10.
      string[] min_max = param[1].Split(':');

      int min = int.Parse(min_max[0]);
      int max = int.Parse(min_max[1]);

      string additional = "";

      // A tie-breaker column makes row order repeatable across pages. additional_key wins over
      // id_key, and neither is added when it equals the primary column.
      if (this.inner_common_spec.SelectToken("additional_key") != null && maps[this.inner_common_spec.SelectToken("additional_key").Value<string>()].Value<string>() != value)
      {
        additional = additional + ", " + maps[this.inner_common_spec.SelectToken("additional_key").Value<string>()].Value<string>();
        if (this.inner_common_spec.SelectToken("additional_key_desc") != null && this.inner_common_spec.SelectToken("additional_key_desc").Value<bool>())
        {
          additional += " desc";
        }
      }
      else if (this.id_key != null && maps[this.id_key].Value<string>() != value)
      {
        additional = additional + ", " + maps[this.id_key].Value<string>();
      }

      // The argument order differs from the placeholder order, since {4} holds the tie-breaker and
      // follows the direction.
      return string.Format("ORDER BY {0}{1} {4} offset {2} rows fetch next {3} rows only", value, order, min, max - min + 1, additional);
    }
  }

  internal class LegacyPaginationAdapter
  {
    private JObject inner_spec;
    private JObject inner_common_spec;
    private string id_key;

    /// <summary>
    /// Constructs the data pagination adapter
    /// </summary>
    /// <param name="spec">
    /// Configuration of different orders
    /// </param>
    /// <param name="common_spec">
    /// Configuration of the pagination
    /// </param>
    /// <param name="id_json_key">
    /// Secondary JSON member name for ordering
    /// </param>
    public LegacyPaginationAdapter(JObject spec, JObject common_spec, string id_json_key = null)
    {
      this.inner_spec = spec;
      this.inner_common_spec = common_spec;
      this.id_key = id_json_key;
    }

    /// <summary>
    /// Selects a null paginator_row so the column is present without row numbering.
    /// </summary>
    public static string paginator_row_null = ", NULL paginator_row";

    /// <summary>
    /// Gets the row numbering column expression (e.g. ', ROW_NUMBER() OVER(ORDER BY NAME) AS paginator_row ')
    /// </summary>
    /// <param name="fmt">
    /// The input format string described in the documentation
    /// </param>
    /// <returns>
    /// The resulting SQL expression
    /// </returns>
    public string getPaginatorExpr(string fmt)
    {
      // Same key and direction rules as PaginationAdapter.getExpr, but the result is a select-list
      // column rather than a trailing clause.
      if (this.inner_spec["discard_maps"] != null)
      {
        return "";
      }

      JObject maps = (JObject)this.inner_spec["maps"];

      if (maps == null)
      {
        throw new ArgumentException("No maps provided in pagination config");
      }

      string value = maps[this.inner_common_spec.SelectToken("default_key").Value<string>()].Value<string>();
      bool desc = false;

      if (this.inner_common_spec.SelectToken("default_key_desc") != null)
      {
        desc = this.inner_common_spec.SelectToken("default_key_desc").Value<bool>();
      }

      string[] param = fmt.Split(';');

      string order = "";

      if (desc)
      {
        order = " desc ";
      }

      if (param[0].Trim() != "")
      {
        string[] ss = param[0].Split(':');
        string json_col = ss[0];
        if (maps[json_col] != null)
        {
          value = maps[json_col].Value<string>();
        }
        if (ss[1] == "-1")
        {
          order = " desc ";
        }
        else
        {
          order = "";
        }
      }

      string additional = "";

      if (this.inner_common_spec.SelectToken("additional_key") != null && maps[this.inner_common_spec.SelectToken("additional_key").Value<string>()].Value<string>() != value)
      {
        additional = additional + ", " + maps[this.inner_common_spec.SelectToken("additional_key").Value<string>()].Value<string>();
        if (this.inner_common_spec.SelectToken("additional_key_desc") != null && this.inner_common_spec.SelectToken("additional_key_desc").Value<bool>())
        {
          additional += " desc";
        }
      }
      else if (this.id_key != null && maps[this.id_key].Value<string>() != value)
      {
        additional = additional + ", " + maps[this.id_key].Value<string>();
      }

      return string.Format(", ROW_NUMBER() OVER(ORDER BY {0}{1} {2}) AS paginator_row ", value, order, additional);
    }

    /// <summary>
    /// Closes the subquery opened by getBeginning. The select list between them must include the
    /// getPaginatorExpr column.
    /// </summary>
    public string getEnding(string fmt)
    {
      /* 
      select subquery.* from (
        SELECT ID,
          ROW_NUMBER() OVER(ORDER BY ID) AS paginator_row
          FROM TABLE1
        ) subquery WHERE paginator_row >= 1 AND paginator_row <= 2
      */

      string[] min_max = fmt.Split(';')[1].Split(':');

      int min = int.Parse(min_max[0]);
      int max = int.Parse(min_max[1]);
      // ROW_NUMBER starts at 1, so zero-based positions shift by one. For example, "20:29" keeps
      // rows 21 to 30.
      return ") subquery WHERE " + string.Format(" paginator_row >= {0} ", min + 1) + string.Format(" AND paginator_row <= {0} ", max + 1);
    }

    /// <summary>
    /// fmt is not used here; the parameter matches getEnding.
    /// </summary>
    public string getBeginning(string fmt)
    {
      return "SELECT subquery.* from (";
    }
  }

}
