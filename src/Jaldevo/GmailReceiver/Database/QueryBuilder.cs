/*
 * Builds SQL SELECT, DELETE and UPDATE text that uses "?" placeholders, together with an ordered
 * array of the values to bind to them. The shared base keeps one flat list of WHERE items. Group
 * markers, conditions and bare words each carry their own and/or joiner and either a value or no
 * value. Rendering walks that list once, and values are collected from the same list in the same
 * order, so each value lines up with its placeholder. Each derived builder stores its own clause
 * pieces and assembles the statement only when GetStatement is called, so callers add terms first
 * and read Statement and Params afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jaldevo.GmailReceiver.Database;

/// <summary>
/// クエリ ビルダの基本
/// </summary>
public abstract class BaseQueryBuilder
{
    /// <summary>
    /// Ordered WHERE items. The clause text and the parameter array both come from this list, so
    /// its order is what ties each "?" to its value.
    /// </summary>
    protected readonly List<WhereItem> whereList = new();

    /// <summary>
    /// One WHERE entry: the joiner placed before it, its SQL text, and either a bound value or the
    /// NO_PARAM marker.
    /// </summary>
    public class WhereItem
    {
        /// <summary>
        /// Sentinel compared by reference in IsNoParam, so an item without a value is told apart
        /// from one holding any real object.
        /// </summary>
        private static readonly object NO_PARAM = new();

        private static readonly string BEGIN_GROUP = "(";
        private static readonly string END_GROUP = ")";

        private string? andOr = null;
        private string? condition = null;
        private object? param = null;

        public static WhereItem CreateBeginGroup(string andOr)
        {
            var item = new WhereItem();
            item.AndOr = andOr;
            item.Condition = BEGIN_GROUP;
            item.Param = NO_PARAM;
            return item;
        }

        public static WhereItem CreateEndGroup()
        {
            var item = new WhereItem();
            // End markers get an empty joiner, so rendering emits just " )" after the preceding
            // condition.
            item.AndOr = "";
            item.Condition = END_GROUP;
            item.Param = NO_PARAM;
            return item;
        }

        public static WhereItem CreateConditionWithParam(string condition, object param, string andOr)
        {
            var item = new WhereItem();
            item.AndOr = andOr;
            item.Condition = condition;
            item.Param = param;
            return item;
        }

        public static WhereItem CreateCondition(string condition, string andOr)
        {
            var item = new WhereItem();
            item.AndOr = andOr;
            item.Condition = condition;
            item.Param = NO_PARAM;
            return item;
        }

        public static WhereItem CreateWord(string word)
        {
            var item = new WhereItem();
            item.AndOr = "";
            item.Condition = word;
            item.Param = NO_PARAM;
            return item;
        }

        public string? AndOr { get { return this.andOr; } set { this.andOr = value; } }

        public string? Condition { get { return this.condition; } set { this.condition = value; } }

        public object? Param { get { return this.param; } set { this.param = value; } }

        public bool IsNoParam()
        {
            return this.Param == NO_PARAM;
        }

        public bool IsBeginGroup()
        {
            return this.Condition == BEGIN_GROUP;
        }

        public bool IsEndGroup()
        {
            return this.Condition == END_GROUP;
        }
    }

    /// <summary>
    /// Where, Params and Statement rebuild their text or array on every read, so they reflect items
    /// added since the last read.
    /// </summary>
    public string Where
    {
        get { return this.GetWhereClause(); }
    }

    public object[] Params { get { return this.GetParams(); } }

    public string Statement { get { return this.GetStatement(); } }

    public virtual string GetWhereClause()
    {
        if (whereList.Any())
        {
            // The first item's joiner is dropped, since nothing comes before it to join to.
            var sb = new StringBuilder($"WHERE {this.whereList[0].Condition} ");
            for (var i = 1; i < this.whereList.Count; i++)
            {
                var previous = this.whereList[i - 1];
                var item = this.whereList[i];
                // An item directly after "(" also drops its joiner. Example: BeginWhereGroup(),
                // AddCondition("a=1"), AddCondition("b=2","or"), EndWhereGroup() yields "WHERE (
                // a=1 or b=2  ) ".
                if (previous.IsBeginGroup())
                {
                    sb.Append($"{item.Condition} ");
                }
                else
                {
                    sb.Append($"{item.AndOr} {item.Condition} ");
                }
            }
            return sb.ToString();
        }
        else
        {
            // With no items the clause is "WHERE 1", which holds for every row, so statements can
            // always append a WHERE clause.
            return "WHERE 1";
        }
    }

    public virtual object[] GetParams()
    {
        // Collects the values of items that carry one, in list order, which matches the order of
        // "?" in GetWhereClause.
        return this.whereList.Where(a => false == a.IsNoParam()).Select(a => a.Param!).ToArray();
    }

    /// <summary>
    /// 抽象メソッド
    /// </summary>
    public abstract string GetStatement();

    public bool AnyWhereClause()
    {
        return this.whereList.Any();
    }

    /// <summary>
    /// 条件句の開始
    /// </summary>
    public void BeginWhereGroup(string andOr = "and")
    {
        this.whereList.Add(WhereItem.CreateBeginGroup(andOr));
    }

    /// <summary>
    /// 条件句の終了
    /// </summary>
    public void EndWhereGroup()
    {
        this.whereList.Add(WhereItem.CreateEndGroup());
    }

    /// <summary>
    /// パラメータ有の条件句を追加
    /// </summary>
    public void AddConditionWithParam(string condition, object param, string andOr = "and")
    {
        this.whereList.Add(WhereItem.CreateConditionWithParam(condition, param, andOr));
    }

    /// <summary>
    /// パラメータ無の条件句を追加
    /// </summary>
    public void AddCondition(string condition, string andOr = "and")
    {
        this.whereList.Add(WhereItem.CreateCondition(condition, andOr));
    }

    public void AddInCondition<T>(string fieldName, IEnumerable<T> paramList, string andOr = "and")
    {
        // An empty sequence adds nothing, so no "in ()" text is produced and the field adds no
        // filter.
        if (paramList.Any())
        {
            // The opening item carries the caller's joiner. The first placeholder gets an empty
            // joiner and each later one gets "," as its joiner.
            this.whereList.Add(WhereItem.CreateCondition($"{fieldName} in (", andOr));
            // Adds one parameter per element in enumeration order, joined by ",". Example: [3, 7]
            // adds "? , ?" binding 3 then 7.
            this.whereList.Add(WhereItem.CreateConditionWithParam("?", paramList.First()!, ""));
            this.whereList.AddRange(paramList.Skip(1).Select(a => WhereItem.CreateConditionWithParam("?", a!, ",")));
            // The closing word has an empty joiner, so it renders as " )".
            this.whereList.Add(WhereItem.CreateWord(")"));
        }
    }
}

/// <summary>
/// SELECTクエリ ビルダ
/// </summary>
public class QueryBuilder : BaseQueryBuilder
{
    private readonly List<string> selectList = new();
    private string? fromTable = null;

    private readonly List<string> joinList = new();
    private readonly List<string> orderList = new();
    private string limitString = string.Empty;

    public string Select { get { return this.GetSelectClause(); } }

    public string From { get { return this.GetFromClause(); } }

    public string Order { get { return this.GetOrderClause(); } }

    public string Limit { get { return this.GetLimitClause(); } }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public QueryBuilder()
    {
    }

    public void AddSelectTerm(string term)
    {
        this.selectList.Add(term);
    }

    /// <summary>
    /// Replaces all earlier select terms with this single one.
    /// </summary>
    public void SetSelectList(string term)
    {
        this.selectList.Clear();
        this.selectList.Add(term);
    }

    public string GetSelectClause()
    {
        if (this.selectList.Any())
        {
            // Terms are joined by commas; with no terms, SELECT * is used.
            return $"SELECT {string.Join(",", this.selectList)}";
        }
        else
        {
            return "SELECT *";
        }
    }

    public void AddOrderTerm(string term)
    {
        this.orderList.Add(term);
    }

    public void SetOrderList(string term)
    {
        this.orderList.Clear();
        this.orderList.Add(term);
    }

    public string GetOrderClause()
    {
        if (this.orderList.Any())
        {
            // Order terms are joined with a single space, not a comma.
            return $"ORDER BY {string.Join(" ", this.orderList)}";
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Example: SetFrom("mail", "m") stores "mail m". A null or empty alias leaves just the table
    /// name.
    /// </summary>
    public void SetFrom(string tableName, string? alias = null)
    {
        this.fromTable = tableName;
        if (false == string.IsNullOrEmpty(alias))
        {
            this.fromTable = $"{this.fromTable} {alias}";
        }
    }

    /// <param name="joinType">inner, left, right</param>
    public void AddJoin(string joinType, string joinTableName, string joinTableFieldName, string tableName, string tableFieldName)
    {
        // Example: AddJoin("left", "b", "id", "a", "b_id") adds "left join b on b.id=a.b_id".
        this.joinList.Add($"{joinType} join {joinTableName} on {joinTableName}.{joinTableFieldName}={tableName}.{tableFieldName}");
    }

    /// <param name="joinType">inner, left, right</param>
    public void AddJoin(string joinType, string joinTableName, string joinTableAlias, string joinTableFieldName, string tableName, string tableFieldName)
    {
        // With an alias, the on-condition refers to the alias. Example: "inner join b as x on
        // x.id=a.b_id".
        this.joinList.Add($"{joinType} join {joinTableName} as {joinTableAlias} on {joinTableAlias}.{joinTableFieldName}={tableName}.{tableFieldName}");
    }

    public string GetFromClause()
    {
        // If SetFrom was never called, the null table name interpolates as empty text.
        string sql = $" FROM {this.fromTable} ";
        if (this.joinList.Any())
        {
            // Joins follow the table in the order they were added, separated by spaces.
            sql = $"{sql} {string.Join(" ", this.joinList)} ";
        }
        return sql;
    }

    public void SetLimit(int start, int count)
    {
        // Offset comes first: SetLimit(20, 10) gives "LIMIT 20, 10", which skips 20 rows and
        // returns up to 10.
        this.limitString = $"LIMIT {start}, {count}";
    }

    public string GetLimitClause()
    {
        return this.limitString;
    }

    /// <summary>
    /// Clauses are always emitted in SELECT, FROM, WHERE, ORDER BY, LIMIT order. Empty order or
    /// limit parts leave only extra spaces.
    /// </summary>
    public override string GetStatement()
    {
        var sql = new StringBuilder();
        sql.Append(this.GetSelectClause());
        sql.Append(" ");
        sql.Append(this.GetFromClause());
        sql.Append(" ");
        sql.Append(this.GetWhereClause());
        sql.Append(" ");
        sql.Append(this.GetOrderClause());
        sql.Append(" ");
        sql.Append(this.GetLimitClause());
        sql.Append(" ");
        return sql.ToString();
    }
}

public class DeleteQueryBuilder : BaseQueryBuilder
{
    /// <summary>
    /// Target table. The constructor sets it, and SetDeleteTable can replace it before GetStatement
    /// is called.
    /// </summary>
    private string tableName = string.Empty;

    public DeleteQueryBuilder(string tableName)
    {
        this.SetDeleteTable(tableName);
    }

    public void SetDeleteTable(string tableName)
    {
        this.tableName = tableName;
    }

    public override string GetStatement()
    {
        var sql = new StringBuilder();
        sql.Append($"DELETE FROM {this.tableName}");
        sql.Append(" ");
        // With no conditions the WHERE clause is "WHERE 1", so every row of the table matches.
        sql.Append(this.GetWhereClause());
        sql.Append(" ");
        return sql.ToString();
    }
}

public class UpdateQueryBuilder : BaseQueryBuilder
{
    private string tableName = string.Empty;
    private readonly List<UpdateItem> updateItemList = new();

    /// <summary>
    /// One SET entry: its SQL text and an optional bound value. It uses its own NO_PARAM sentinel,
    /// separate from WhereItem's.
    /// </summary>
    public class UpdateItem
    {
        private static readonly object NO_PARAM = new();
        private string? statement = null;
        private object? param = null;

        public static UpdateItem Create(string field, object param)
        {
            var item = new UpdateItem();
            item.Statement = field;
            item.Param = param;
            return item;
        }

        public static UpdateItem Create(string field)
        {
            var item = new UpdateItem();
            item.Statement = field;
            item.Param = NO_PARAM;
            return item;
        }

        public string? Statement { get { return this.statement; } set { this.statement = value; } }

        public object? Param { get { return this.param; } set { this.param = value; } }

        public bool IsNoParam()
        {
            return this.Param == NO_PARAM;
        }
    }

    public UpdateQueryBuilder(string tableName)
    {
        this.SetUpdateTable(tableName);
    }

    /// <summary>
    /// Sets the table and adds one "field=?" entry bound to param in a single step.
    /// </summary>
    public UpdateQueryBuilder(string tableName, string field, object param)
    {
        this.SetUpdateTable(tableName);
        this.AddUpdateField(field, param);
    }

    public void SetUpdateTable(string tableName)
    {
        this.tableName = tableName;
    }

    public void AddUpdateField(string field, object param)
    {
        // Example: AddUpdateField("flag", 1) adds "flag=?" bound to 1.
        this.updateItemList.Add(UpdateItem.Create($"{field}=?", param));
    }

    public void AddUpdateStatement(string statement)
    {
        // Adds raw SET text with no bound value, such as "count=count+1".
        this.updateItemList.Add(UpdateItem.Create(statement));
    }

    public override object[] GetParams()
    {
        // SET values come first, then WHERE values, matching the placeholder order in
        // GetStatement, where SET precedes WHERE.
        return this.updateItemList.Where(a => false == a.IsNoParam()).Select(a => a.Param!).Concat(this.whereList.Where(a => false == a.IsNoParam()).Select(a => a.Param!)).ToArray();
    }

    public override string GetStatement()
    {
        var sql = new StringBuilder();
        sql.Append($"UPDATE {this.tableName} SET");
        sql.Append(" ");
        // SET items are joined by commas in insertion order. With none, "SET" is followed directly
        // by the WHERE clause.
        sql.Append($"{string.Join(",", this.updateItemList.Select(a => a.Statement))}");
        sql.Append(" ");
        sql.Append(this.GetWhereClause());
        sql.Append(" ");
        return sql.ToString();
    }
}
