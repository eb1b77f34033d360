/*
 * Results of creating a table, and the kinds of table change that are notified.
 */
namespace SQLite;

public enum CreateTableResult : int
{
	Created = 0,
	Migrated = 1,
}

public enum NotifyTableChangedAction : int
{
	Insert = 0,
	Update = 1,
	Delete = 2,
}
