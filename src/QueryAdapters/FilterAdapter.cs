using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AlertViewerApi.Utilities.QueryAdapters
{
  /// <summary>
  /// Filter adapter: turns an object filter (JSON member name -> value, including the members the access
  /// grantors add) into SQL by the filters config of a type.
  /// Each config member names a filter key; its value is either the SQL column (string) or an object:
  ///   "column"      the SQL column,
  ///   "like"        true: a string value matches as a substring (LIKE N'%value%'),
  ///   "expr"        an SQL condition used instead of the column, where {value} stands for the quoted value
  ///                 (for an array: the comma separated list of quoted values),
  ///   "join"        joins the condition needs (getJoinExpr),
  ///   "provisional" a statement run before the query ({value} as in expr; getProvisionalExpr),
  ///   "default"     the condition used when the filter does not name the key.
  /// Values: a string compares equal, "from:to" is an inclusive range (either side may be empty), an array
  /// is an IN list (an empty one matches nothing), null is IS NULL, numbers and booleans go unquoted.
  /// A filter key the config does not name matches nothing, as a missing member does for the file filter.
  /// </summary>
  internal class FilterAdapter
  {
    private string type;
    private JObject inner_spec;
    private externalConfigData ecdata;

    /// <summary>
    /// Constructs the filter adapter
    /// </summary>
    /// <param name="type">
    /// The object type (for the log)
    /// </param>
    /// <param name="spec">
    /// Configuration of the filters
    /// </param>
    /// <param name="ecdata">
    /// External configuration, its adapterSchemes fill the {..._SCHEME} placeholders of the expressions
    /// </param>
    public FilterAdapter(string type, JObject spec, externalConfigData ecdata = null)
    {
      this.type = type;
      this.inner_spec = spec ?? new JObject();
      this.ecdata = ecdata;
    }

    /// <summary>
    /// Gets the WHERE clause of the filter (e.g. "WHERE a.status = N'new' AND a.orgclient IN (N'A', N'B')"),
    /// "" when nothing applies
    /// </summary>
    public string getExpr(JObject filter)
    {
      List<string> conditions = new List<string>();
      if (filter != null)
      {
        foreach (JProperty p in filter.Properties())
        {
          if (this.inner_spec[p.Name] == null)
          {
            GlobalLoggerNs.GlobalLogger.log(string.Format("Filter key '{0}' is not configured for {1}: nothing matches", p.Name, this.type), GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
            conditions.Add("1=0");
          }
        }
      }

      foreach (JProperty entry in this.inner_spec.Properties())
      {
        JToken value = filter == null ? null : filter[entry.Name];
        string condition;
        if (value == null)
        {
          condition = entry.Value.Type == JTokenType.Object ? (string)entry.Value["default"] : null;
        }
        else
        {
          condition = getCondition(entry.Value, value);
        }
        if (!string.IsNullOrEmpty(condition))
        {
          conditions.Add(condition);
        }
      }

      if (conditions.Count == 0)
      {
        return "";
      }
      return SchemeAdapter.adapt("WHERE " + string.Join(" AND ", conditions), this.ecdata);
    }

    /// <summary>
    /// Gets the joins the filter's conditions need, "" when none
    /// </summary>
    public string getJoinExpr(JObject filter)
    {
      return SchemeAdapter.adapt(string.Join(" ", getParts(filter, "join").Distinct()), this.ecdata);
    }

    /// <summary>
    /// Gets the statements to run before the query for the filter's conditions, "" when none
    /// </summary>
    public string getProvisionalExpr(JObject filter)
    {
      return SchemeAdapter.adapt(string.Join("\n", getParts(filter, "provisional")), this.ecdata);
    }

    private IEnumerable<string> getParts(JObject filter, string part)
    {
      if (filter == null)
      {
        yield break;
      }
      foreach (JProperty entry in this.inner_spec.Properties())
      {
        JToken value = filter[entry.Name];
        if (value != null && entry.Value.Type == JTokenType.Object && entry.Value[part] != null)
        {
          yield return ((string)entry.Value[part]).Replace("{value}", getValueList(value));
        }
      }
    }

    private string getCondition(JToken entry, JToken value)
    {
      string column = entry.Type == JTokenType.Object ? (string)entry["column"] : (string)entry;
      string expr = entry.Type == JTokenType.Object ? (string)entry["expr"] : null;
      bool like = entry.Type == JTokenType.Object && entry["like"] != null && entry["like"].Value<bool>();

      if (value.Type == JTokenType.Array && ((JArray)value).Count == 0)
      {
        return "1=0";
      }
      if (expr != null)
      {
        return expr.Replace("{value}", getValueList(value));
      }
      if (value.Type == JTokenType.Array)
      {
        return column + " IN (" + getValueList(value) + ")";
      }
      if (value.Type == JTokenType.Null)
      {
        return column + " IS NULL";
      }
      if (value.Type == JTokenType.String)
      {
        string s = (string)value;
        if (s.Contains(':'))
        {
          // Same reading as the file filter: "from:to", both ends inclusive, an empty end is open.
          string[] range = s.Split(':');
          List<string> bounds = new List<string>();
          if (range[0] != "")
          {
            bounds.Add(column + " >= " + getLiteral(range[0]));
          }
          if (range[1] != "")
          {
            bounds.Add(column + " <= " + getLiteral(range[1]));
          }
          return string.Join(" AND ", bounds);
        }
        if (like)
        {
          return column + " LIKE " + getLiteral("%" + s + "%");
        }
      }
      return column + " = " + getLiteral(value);
    }

    private static string getValueList(JToken value)
    {
      if (value.Type == JTokenType.Array)
      {
        return string.Join(", ", value.Select(v => getLiteral(v)));
      }
      return getLiteral(value);
    }

    private static string getLiteral(JToken value)
    {
      switch (value.Type)
      {
        case JTokenType.Null:
          return "null";
        case JTokenType.Boolean:
          return value.Value<bool>() ? "1" : "0";
        case JTokenType.Integer:
        case JTokenType.Float:
          return Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture);
        case JTokenType.Date:
          return getLiteral(value.Value<DateTime>().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        default:
          return getLiteral(value.ToString());
      }
    }

    private static string getLiteral(string value)
    {
      return "N'" + value.Replace("'", "''") + "'";
    }
  }
}
