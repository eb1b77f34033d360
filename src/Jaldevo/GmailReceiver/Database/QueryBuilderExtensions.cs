using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Jaldevo.GmailReceiver.App.Util;

namespace Jaldevo.GmailReceiver.Database
{
    /// <summary>
    /// Expansion methods for query builder.
    /// </summary>
    /// <remarks>
    /// Use this methods like
    /// <code>
    /// QueryBuilder builder = new QueryBuilder();
    /// builder.AddSelectField("fieldName1");
    /// builder.AddSelectField("fieldName2");
    /// builder.AddSelectField("fieldName3");
    /// builder.SetTagetTable("tableName");
    /// builder.AddEqualCondition("fieldName1", value1);
    /// builder.AddEqualCondition("fieldName2", value2);
    /// builder.AddEqualCondition("fieldName3", value3);
    /// builder.SetOrder("fieldName1", "desc");
    /// </code>
    /// </remarks>
    public static class QueryBuilderExtensions
    {
        /// <summary>
        /// The escape character of the like condition.
        /// </summary>
        public const char LikeEscape = '\\';

        #region QueryBuilder+ メソッド拡張

        /// <summary>
        /// Check whether the value can be used in a query
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>True when the value is neither null nor blank</returns>
        private static bool IsValidValue(object? value)
        {
            // Blank text counts as unusable, so "   " is skipped the same way as null; only
            // strings get this check.
            if (value is string text)
                return !StringUtils.IsEmpty(text) && !string.IsNullOrWhiteSpace(text);

            // Any non-null non-string is usable, including 0, false and empty collections.
            return value != null;
        }

        /// <summary>
        /// Add select field
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="selectField">Select field</param>
        /// <param name="alias">Alias name</param>
        /// <returns>Successful</returns>
        public static bool AddSelectField(this QueryBuilder queryBuilder, string selectField, string? alias = null)
        {
            // An empty field adds nothing and returns false, so callers can pass optional columns.
            if (StringUtils.IsEmpty(selectField))
                return false;

            // A blank alias falls back to the bare field name instead of writing a trailing "as".
            if (!StringUtils.IsEmpty(alias))
                queryBuilder.AddSelectTerm($"{selectField} as {alias}");
            else
                queryBuilder.AddSelectTerm(selectField);

            return true;
        }

        /// <summary>
        /// Add select sub query
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="subQuery">Sub query</param>
        /// <param name="alias">Alias name</param>
        /// <returns>Successful</returns>
        public static bool AddSelectSubQuery(this QueryBuilder queryBuilder, string subQuery, string alias)
        {
            // A sub-query column needs a name to be referenced, so both parts are required.
            if (StringUtils.IsEmpty(subQuery) || StringUtils.IsEmpty(alias))
                return false;

            // The sub-query is wrapped in parentheses so it can stand as one select term.
            queryBuilder.AddSelectTerm($"({subQuery}) as {alias}");

            return true;
        }

        /// <summary>
        /// Set select field
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="selectField">Select field</param>
        /// <param name="alias">Alias name</param>
        /// <returns>Successful</returns>
        public static bool SetSelectField(this QueryBuilder queryBuilder, string selectField, string? alias = null)
        {
            // Same checks as AddSelectField, but the term replaces earlier select terms instead of
            // adding one.
            if (StringUtils.IsEmpty(selectField))
                return false;

            if (!StringUtils.IsEmpty(alias))
                queryBuilder.SetSelectList($"{selectField} as {alias}");
            else
                queryBuilder.SetSelectList(selectField);

            return true;
        }

        /// <summary>
        /// Add valid condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="condition">Condition</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddValidCondition(this BaseQueryBuilder queryBuilder, string condition, object? param, string andOr = "and")
        {
            // Skipping here is what makes every condition helper a no-op for null or blank values,
            // so callers can pass optional filters without their own checks. The return value
            // tells them whether a condition went in.
            if (!IsValidValue(param))
                return false;

            // The condition text holds one "?" placeholder, and param is bound to it rather than
            // pasted into the text.
            queryBuilder.AddConditionWithParam(condition, param, andOr);

            return true;
        }

        /// <summary>
        /// Add equal condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddEqualCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string andOr = "and")
        {
            // Field names are placed into the text as given, so they must come from code, not from
            // input; only the value is bound.
            return queryBuilder.AddValidCondition($"{field}=?", param, andOr);
        }

        /// <summary>
        /// Add not equal condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddNotEqualCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string andOr = "and")
        {
            return queryBuilder.AddValidCondition($"{field}!=?", param, andOr);
        }

        /// <summary>
        /// Add like condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="startWildCard">starting wild card</param>
        /// <param name="endWildCard">ending wild card</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddLikeCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string startWildCard = "%", string endWildCard = "%", string andOr = "and")
        {
            // The value is checked before the wildcards go on, so a null or blank param adds no
            // condition, as with the other helpers.
            if (!IsValidValue(param))
                return false;

            string escapedParamStr = param?.ToString() ?? string.Empty;

            // The escape character itself is doubled first; doing it after the % and _ steps would
            // double the backslashes those steps just added. Example: "a\b%" becomes "a\\b\%".
            escapedParamStr = escapedParamStr.Replace(LikeEscape.ToString(), $"{LikeEscape}{LikeEscape}");
            // A literal % in the value would otherwise act as a wildcard; after escaping it
            // matches only a percent sign, while the wildcards passed in stay active.
            escapedParamStr = escapedParamStr.Replace("%", $"{LikeEscape}%");
            // Underscore is the single-character wildcard, so it is escaped the same way; "file_1"
            // becomes "file\_1".
            escapedParamStr = escapedParamStr.Replace("_", $"{LikeEscape}_");

            return queryBuilder.AddValidCondition(
                $"{field} like ? escape '{LikeEscape}'",
                $"{startWildCard}{escapedParamStr}{endWildCard}",
                andOr);
        }

        /// <summary>
        /// Add not like condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="startWildCard">Starting wild card</param>
        /// <param name="endWildCard">Ending wild card</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddNotLikeCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string startWildCard = "%", string endWildCard = "%", string andOr = "and")
        {
            // Same check and escaping as AddLikeCondition, with the escape character doubled first
            // so later steps do not get re-escaped.
            if (!IsValidValue(param))
                return false;

            string escapedParamStr = param?.ToString() ?? string.Empty;

            escapedParamStr = escapedParamStr.Replace(LikeEscape.ToString(), $"{LikeEscape}{LikeEscape}");
            escapedParamStr = escapedParamStr.Replace("%", $"{LikeEscape}%");
            escapedParamStr = escapedParamStr.Replace("_", $"{LikeEscape}_");

            return queryBuilder.AddValidCondition(
                $"{field} not like ? escape '{LikeEscape}'",
                $"{startWildCard}{escapedParamStr}{endWildCard}",
                andOr);
        }

        /// <summary>
        /// Add min condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddMinCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string andOr = "and")
        {
            // Inclusive lower bound; AddStartCondition is the exclusive form.
            return queryBuilder.AddValidCondition($"{field}>=?", param, andOr);
        }

        /// <summary>
        /// Add max condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddMaxCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string andOr = "and")
        {
            // Inclusive upper bound; AddEndCondition is the exclusive form.
            return queryBuilder.AddValidCondition($"{field}<=?", param, andOr);
        }

        /// <summary>
        /// Add start condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddStartCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string andOr = "and")
        {
            // Exclusive lower bound, so a row equal to param is left out.
            return queryBuilder.AddValidCondition($"{field}>?", param, andOr);
        }

        /// <summary>
        /// Add end condition
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddEndCondition(this BaseQueryBuilder queryBuilder, string field, object? param, string andOr = "and")
        {
            // Exclusive upper bound, so a row equal to param is left out.
            return queryBuilder.AddValidCondition($"{field}<?", param, andOr);
        }

        /// <summary>
        /// Add in condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="fieldName">Field name</param>
        /// <param name="paramList">Parameter list</param>
        /// <param name="andOr">And/or</param>
        public static void AddInCondition(this BaseQueryBuilder queryBuilder, string fieldName, IList<string> paramList, string andOr = "and")
        {
            // The list is boxed to objects so one overload of the builder handles all element
            // types; this helper does no empty-list check itself.
            queryBuilder.AddInCondition(fieldName, paramList.Cast<object>(), andOr);
        }

        /// <summary>
        /// Add in condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="fieldName">Field name</param>
        /// <param name="paramList">Parameter list</param>
        /// <param name="andOr">And/or</param>
        public static void AddInCondition(this BaseQueryBuilder queryBuilder, string fieldName, IList<long> paramList, string andOr = "and")
        {
            queryBuilder.AddInCondition(fieldName, paramList.Cast<object>(), andOr);
        }

        /// <summary>
        /// Add in condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="fieldName">Field name</param>
        /// <param name="paramList">Parameter list</param>
        /// <param name="andOr">And/or</param>
        public static void AddInCondition(this BaseQueryBuilder queryBuilder, string fieldName, IList<bool> paramList, string andOr = "and")
        {
            queryBuilder.AddInCondition(fieldName, paramList.Cast<object>(), andOr);
        }

        /// <summary>
        /// Add in condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="fieldName">Field name</param>
        /// <param name="paramList">Parameter list</param>
        /// <param name="andOr">And/or</param>
        public static void AddInCondition(this BaseQueryBuilder queryBuilder, string fieldName, IList<int> paramList, string andOr = "and")
        {
            queryBuilder.AddInCondition(fieldName, paramList.Cast<object>(), andOr);
        }

        /// <summary>
        /// Add in sub query equal condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Query field</param>
        /// <param name="subQueryTable">Sub query table</param>
        /// <param name="subQueryField">Sub query field</param>
        /// <param name="subQueryConditionField">Sub query condition field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddInSubQueryEqualCondition(
            this BaseQueryBuilder queryBuilder,
            string field,
            string subQueryTable,
            string subQueryField,
            string subQueryConditionField,
            object? param,
            string andOr = "and")
        {
            // Only the outer value is bound; table and field names go into the sub-query text as
            // given.
            return queryBuilder.AddValidCondition(
                $"{field} in (select {subQueryField} from {subQueryTable} where {subQueryConditionField}=?)",
                param,
                andOr);
        }

        /// <summary>
        /// Add in sub query min condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Query field</param>
        /// <param name="subQueryTable">Sub query table</param>
        /// <param name="subQueryField">Sub query field</param>
        /// <param name="subQueryConditionField">Sub query condition field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddInSubQueryMinCondition(
            this BaseQueryBuilder queryBuilder,
            string field,
            string subQueryTable,
            string subQueryField,
            string subQueryConditionField,
            object? param,
            string andOr = "and")
        {
            // Rows are kept when the field is among the sub-query values whose condition field is
            // at least param.
            return queryBuilder.AddValidCondition(
                $"{field} in (select {subQueryField} from {subQueryTable} where {subQueryConditionField}>=?)",
                param,
                andOr);
        }

        /// <summary>
        /// Add in sub query max condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Query field</param>
        /// <param name="subQueryTable">Sub query table</param>
        /// <param name="subQueryField">Sub query field</param>
        /// <param name="subQueryConditionField">Sub query condition field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddInSubQueryMaxCondition(
            this BaseQueryBuilder queryBuilder,
            string field,
            string subQueryTable,
            string subQueryField,
            string subQueryConditionField,
            object? param,
            string andOr = "and")
        {
            // Rows are kept when the field is among the sub-query values whose condition field is
            // at most param.
            return queryBuilder.AddValidCondition(
                $"{field} in (select {subQueryField} from {subQueryTable} where {subQueryConditionField}<=?)",
                param,
                andOr);
        }

        /// <summary>
        /// Add in sub query start condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Query field</param>
        /// <param name="subQueryTable">Sub query table</param>
        /// <param name="subQueryField">Sub query field</param>
        /// <param name="subQueryConditionField">Sub query condition field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        public static bool AddInSubQueryStartCondition(
            this BaseQueryBuilder queryBuilder,
            string field,
            string subQueryTable,
            string subQueryField,
            string subQueryConditionField,
            object? param,
            string andOr = "and")
        {
            // Exclusive form of the sub-query lower bound.
            return queryBuilder.AddValidCondition(
                $"{field} in (select {subQueryField} from {subQueryTable} where {subQueryConditionField}>?)",
                param,
                andOr);
        }

        /// <summary>
        /// Add in sub query end condition.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="field">Query field</param>
        /// <param name="subQueryTable">Sub query table</param>
        /// <param name="subQueryField">Sub query field</param>
        /// <param name="subQueryConditionField">Sub query condition field</param>
        /// <param name="param">Parameter</param>
        /// <param name="andOr">And/or</param>
        /// <returns>Successful</returns>
        public static bool AddInSubQueryEndCondition(
            this BaseQueryBuilder queryBuilder,
            string field,
            string subQueryTable,
            string subQueryField,
            string subQueryConditionField,
            object? param,
            string andOr = "and")
        {
            // Exclusive form of the sub-query upper bound.
            return queryBuilder.AddValidCondition(
                $"{field} in (select {subQueryField} from {subQueryTable} where {subQueryConditionField}<?)",
                param,
                andOr);
        }

        /// <summary>
        /// Add the order term.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="orderField">Order field</param>
        /// <param name="orderDirection">Direction of order(asc/desc)</param>
        /// <returns>Successful</returns>
        public static bool AddOrderTerm(this QueryBuilder queryBuilder, string orderField, string orderDirection)
        {
            // A blank field or direction leaves the ordering unchanged and returns false, rather
            // than producing a broken order clause.
            if (!IsValidValue(orderField))
                return false;
            if (!IsValidValue(orderDirection))
                return false;

            // Direction is put into the text as given, so it must be a fixed value such as "asc"
            // or "desc".
            queryBuilder.AddOrderTerm($"{orderField} {orderDirection}");

            return true;
        }

        /// <summary>
        /// Set the order term.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="orderField">Order field</param>
        /// <param name="orderDirection">Direction of order(asc/desc)</param>
        public static bool SetOrder(this QueryBuilder queryBuilder, string orderField, string orderDirection)
        {
            // Same checks as AddOrderTerm; on false any earlier order term stays in place.
            if (!IsValidValue(orderField))
                return false;
            if (!IsValidValue(orderDirection))
                return false;

            // Replaces any order terms added before, while AddOrderTerm appends to them.
            queryBuilder.SetOrderList($"{orderField} {orderDirection}");

            return true;
        }

        /// <summary>
        /// Set the limit phrase as page number.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="pageNumber">Page number</param>
        /// <param name="fetchCount">Number of fetching rows</param>
        public static void SetLimitAsPage(this QueryBuilder queryBuilder, int pageNumber, int fetchCount)
        {
            // Page numbers start at 1: page 3 with 20 rows gives offset 40 and count 20. Page 0 or
            // below gives a negative offset, and nothing here checks the range.
            queryBuilder.SetLimit((pageNumber - 1) * fetchCount, fetchCount);
        }

        /// <summary>
        /// Join left lable.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="joinTableName">Join table name</param>
        /// <param name="joinTableFieldName">Join table field name</param>
        /// <param name="tableName">Table name</param>
        /// <param name="tableFieldName">Table field name</param>
        public static void LeftJoin(this QueryBuilder queryBuilder, string joinTableName, string joinTableFieldName, string tableName, string tableFieldName)
        {
            // The join kind is passed as a word to the builder; this form joins without an alias.
            queryBuilder.AddJoin("left", joinTableName, joinTableFieldName, tableName, tableFieldName);
        }

        /// <summary>
        /// Join left lable.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="joinTableName">Join table name</param>
        /// <param name="joinTableAlias">Join table alias</param>
        /// <param name="joinTableFieldName">Join table field name</param>
        /// <param name="tableName">Table name</param>
        /// <param name="tableFieldName">Table field name</param>
        public static void LeftJoin(this QueryBuilder queryBuilder, string joinTableName, string joinTableAlias, string joinTableFieldName, string tableName, string tableFieldName)
        {
            // The alias form lets the same table be joined more than once.
            queryBuilder.AddJoin("left", joinTableName, joinTableAlias, joinTableFieldName, tableName, tableFieldName);
        }

        /// <summary>
        /// Join right lable.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="joinTableName">Join table name</param>
        /// <param name="joinTableFieldName">Join table field name</param>
        /// <param name="tableName">Table name</param>
        /// <param name="tableFieldName">Table field name</param>
        public static void RightJoin(this QueryBuilder queryBuilder, string joinTableName, string joinTableFieldName, string tableName, string tableFieldName)
        {
            queryBuilder.AddJoin("right", joinTableName, joinTableFieldName, tableName, tableFieldName);
        }

        /// <summary>
        /// Join right lable.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="joinTableName">Join table name</param>
        /// <param name="joinTableAlias">Join table alias</param>
        /// <param name="joinTableFieldName">Join table field name</param>
        /// <param name="tableName">Table name</param>
        /// <param name="tableFieldName">Table field name</param>
        public static void RightJoin(this QueryBuilder queryBuilder, string joinTableName, string joinTableAlias, string joinTableFieldName, string tableName, string tableFieldName)
        {
            queryBuilder.AddJoin("right", joinTableName, joinTableAlias, joinTableFieldName, tableName, tableFieldName);
        }

        /// <summary>
        /// Join inner lable.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="joinTableName">Join table name</param>
        /// <param name="joinTableFieldName">Join table field name</param>
        /// <param name="tableName">Table name</param>
        /// <param name="tableFieldName">Table field name</param>
        public static void InnerJoin(this QueryBuilder queryBuilder, string joinTableName, string joinTableFieldName, string tableName, string tableFieldName)
        {
            queryBuilder.AddJoin("inner", joinTableName, joinTableFieldName, tableName, tableFieldName);
        }

        /// <summary>
        /// Join inner lable.
        /// </summary>
        /// <param name="queryBuilder">Query builder</param>
        /// <param name="joinTableName">Join table name</param>
        /// <param name="joinTableAlias">Join table alias</param>
        /// <param name="joinTableFieldName">Join table field name</param>
        /// <param name="tableName">Table name</param>
        /// <param name="tableFieldName">Table field name</param>
        public static void InnerJoin(this QueryBuilder queryBuilder, string joinTableName, string joinTableAlias, string joinTableFieldName, string tableName, string tableFieldName)
        {
            queryBuilder.AddJoin("inner", joinTableName, joinTableAlias, joinTableFieldName, tableName, tableFieldName);
        }

        #endregion
    }
}
