/*
 * Adds insert, query and batched update and delete helpers to sqlite-net's SQLiteConnection. The
 * insert helpers either choose between Insert and InsertOrReplace by primary key or catch
 * constraint errors. The query helpers pass a builder's statement and parameters to the matching
 * connection method. The IN-condition helpers split a value list into batches and run one built
 * statement per batch through ExecuteQueryBuilder.
 */
using System;
using System.Collections.Generic;
using Jaldevo.GmailReceiver.Database;
using SQLite;

namespace SQLite
{
    public static class SQLiteExtension
    {
        /// <summary>
        /// Values bound by one IN statement; SQLite allows a few hundred variables at least.
        /// </summary>
        const int InConditionBatchSize = 500;

        /// <summary>
        /// Returns the row count from the chosen sqlite-net call, or 0 for a null object. When
        /// objType is given, it overrides the runtime type for the mapping.
        /// </summary>
        public static int InsertOrUpdate(this SQLiteConnection con, object obj, Type? objType = null)
        {
            if (obj == null)
            {
                return 0;
            }

            var (map, pkVal) = ResolveTableMapping();
            // pkVal is null only when the mapping has no primary key or a reference-type key is
            // unset. A value-type key, such as an int ID of 0, is boxed and takes the lookup
            // branch below.
            if (pkVal == null)
            {
                int result;
                // Without a key value to look up, a plain insert is tried first. Any exception,
                // not only a constraint error, falls back to InsertOrReplace.
                try
                {
                    result = objType == null ? con.Insert(obj) : con.Insert(obj, objType);
                }
                catch
                {
                    result = objType == null ? con.InsertOrReplace(obj) : con.InsertOrReplace(obj, objType);
                }
                return result;
            }
            else
            {
                // An existing row is overwritten by InsertOrReplace; otherwise a plain Insert
                // runs. For an int key of 0 with no row 0, Find returns null and Insert is used.
                if (con.Find(pkVal, map) != null)
                {
                    return objType == null ? con.InsertOrReplace(obj) : con.InsertOrReplace(obj, objType);
                }
                else
                {
                    return objType == null ? con.Insert(obj) : con.Insert(obj, objType);
                }
            }

            (TableMapping, object?) ResolveTableMapping()
            {
                var mappedType = objType ?? obj.GetType();
                var mapping = con.GetMapping(mappedType, CreateFlags.None);
                var pk = mapping.PK;
                return (mapping, pk != null ? pk.GetValue(obj) : null);
            }
        }

        /// <summary>
        /// Returns Insert's row count, or 0 for a null object or a row rejected as a duplicate; any
        /// other SQLite error is rethrown.
        /// </summary>
        public static int InsertOrIgnoreDuplication(this SQLiteConnection con, object obj)
        {
            if (obj == null)
            {
                return 0;
            }
            try
            {
                return con.Insert(obj);
            }
            catch (SQLiteException)
            {
                // The extended code is read from the connection right after the failed insert;
                // another statement on this connection in between would replace it.
                if (!IsDuplicationException(con))
                {
                    throw;
                }
            }
            return 0;
        }
        /// <summary>
        /// Works like the overload above but maps the row with objType instead of the object's
        /// runtime type.
        /// </summary>
        public static int InsertOrIgnoreDuplication(this SQLiteConnection con, object obj, Type objType)
        {
            if (obj == null)
            {
                return 0;
            }
            try
            {
                return con.Insert(obj, objType);
            }
            catch (SQLiteException)
            {
                if (!IsDuplicationException(con))
                {
                    throw;
                }
            }
            return 0;
        }

        static bool IsDuplicationException(SQLiteConnection con)
        {
            // The extended code tells constraint kinds apart, which the primary result code alone
            // does not.
            var errorCode = SQLite3.ExtendedErrCode(con.Handle);

            // Both constraint kinds count as a duplicate, so a unique index hit is ignored just
            // like a repeated key. The codes are compared whole: other constraint codes share
            // their bits.
            if (errorCode == SQLite3.ExtendedResult.ConstraintPrimaryKey)
                return true;

            return errorCode == SQLite3.ExtendedResult.ConstraintUnique;
        }

        /// <summary>
        /// Enumeration is lazy: the statement runs and rows are read as the caller iterates.
        /// </summary>
        public static IEnumerable<T> DeferredQuery<T>(this SQLiteConnection con, QueryBuilder queryBuilder) where T : new()
        {
            return con.DeferredQuery<T>(queryBuilder.GetStatement(), queryBuilder.GetParams());
        }
        public static List<T> Query<T>(this SQLiteConnection con, QueryBuilder queryBuilder) where T : new()
        {
            return con.Query<T>(queryBuilder.GetStatement(), queryBuilder.GetParams());
        }
        public static T ExecuteScalar<T>(this SQLiteConnection con, QueryBuilder queryBuilder)
        {
            return con.ExecuteScalar<T>(queryBuilder.GetStatement(), queryBuilder.GetParams());
        }
        /// <summary>
        /// Takes the base builder type, so delete and update builders both run here; returns the
        /// affected row count from Execute.
        /// </summary>
        public static int ExecuteQueryBuilder(this SQLiteConnection con, BaseQueryBuilder queryBuilder)
        {
            return con.Execute(queryBuilder.GetStatement(), queryBuilder.GetParams());
        }

        /// <summary>
        /// Delete all rows which have field value under the condition
        /// </summary>
        public static void DeleteByInCondition<T>(this SQLiteConnection con, string tableName, string fieldName,
                                                     IEnumerable<T> fieldValueList,
                                                     Action<DeleteQueryBuilder>? addConditionAction = null)
        {
            // Each batch holds at most InConditionBatchSize values: 1,200 values give three DELETE
            // statements with 500, 500 and 200 values, and an empty list runs none. Each batch is
            // its own statement, so a failure does not undo earlier batches unless the caller
            // opened a transaction.
            foreach (IList<T> fieldValueListAsList in fieldValueList.Batch(InConditionBatchSize))
            {
                var query = new DeleteQueryBuilder(tableName);

                // A fresh builder per batch means addConditionAction runs once for each batch, so
                // its extra conditions are added to every statement.
                addConditionAction?.Invoke(query);
                query.AddInCondition(fieldName, fieldValueListAsList);

                con.ExecuteQueryBuilder(query);
            }
        }

        public static void UpdateByInCondition<T>(this SQLiteConnection con, string tableName, 
                                                    string updateStatement, string fieldName,
                                                    IEnumerable<T> fieldValueList,
                                                    Action<UpdateQueryBuilder>? addConditionAction = null)
        {
            foreach (IList<T> fieldValueListAsList in fieldValueList.Batch(InConditionBatchSize))
            {
                var query = new UpdateQueryBuilder(tableName);

                addConditionAction?.Invoke(query);
                // updateStatement is added as given to each batch's builder, after any extra
                // conditions from addConditionAction.
                query.AddUpdateStatement(updateStatement);
                query.AddInCondition(fieldName, fieldValueListAsList);

                con.ExecuteQueryBuilder(query);
            }
        }
        /// <summary>
        /// Sets one field to updateParam through the builder's constructor instead of a raw update
        /// statement; batching and extra conditions work as in the overload above.
        /// </summary>
        public static void UpdateByInCondition<T>(this SQLiteConnection con, string tableName,
                                                    string updateField, object updateParam,
                                                    string fieldName, IEnumerable<T> fieldValueList,
                                                    Action<UpdateQueryBuilder>? addConditionAction = null)
        {
            foreach (IList<T> fieldValueListAsList in fieldValueList.Batch(InConditionBatchSize))
            {
                var query = new UpdateQueryBuilder(tableName, updateField, updateParam);

                addConditionAction?.Invoke(query);
                query.AddInCondition(fieldName, fieldValueListAsList);

                con.ExecuteQueryBuilder(query);
            }
        }
    }
}
