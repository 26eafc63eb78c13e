/*
 * Copies data from a source database into a target database under one target transaction, and also
 * builds a markup tree from a list of entries and checks a login against a sign-in service.
 * UpgradeDatabases connects to the target first, then connects to the source using the target's
 * login name and password. It proceeds only when a check query on the target passes, and then runs
 * a fixed chain of steps: it clears and refills tables through CopyTableRows, copies settings and
 * options, updates matching records and items, inserts missing rows and runs follow-up queries.
 * Each step runs only while every earlier step succeeded, and the transaction is committed or
 * rolled back once at the end. CreateParameter builds every named parameter passed to the queries.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System;
using System.Collections.Generic;

/// <summary>
/// All members are static and the class has no fields, so nothing is kept between calls.
/// </summary>
internal sealed class DatabaseUpgrader
{
	/// <summary>
	/// Builds a fixed header branch plus one child entry per item, each carrying four values. An
	/// empty list still yields the fixed nodes. Each AddNode call returns the child list that the next
	/// level is attached to.
	/// </summary>
	public static MarkupDocument BuildSchemaTree(ObservableCollection<DatabaseEntry> list)
	{
		MarkupDocument builder = new MarkupDocument();
		builder.SetRootName(ResourceStrings.bet(119997288));
		// The first node is added with a null parent, which makes it the top level; the header
		// branch and the entry branch both hang under the list it returns.
		List<MarkupNode> root = builder.AddNode(null, new MarkupNode(ResourceStrings.bet(119997237), null));
		List<MarkupNode> header = builder.AddNode(root, new MarkupNode(ResourceStrings.bet(119997220), null));
		builder.AddNode(header, new MarkupNode(ResourceStrings.bet(119997649), ResourceStrings.bet(119997663), null));
		// Entries are attached under this branch rather than directly under the top level.
		List<MarkupNode> parent = builder.AddNode(root, new MarkupNode(ResourceStrings.bet(120004196), null));

		foreach (DatabaseEntry item in list)
		{
			// Each item gets its own node, and its four value nodes go under that node in this
			// fixed order.
			List<MarkupNode> entry = builder.AddNode(parent, new MarkupNode(ResourceStrings.bet(119997637), null));
			builder.AddNode(entry, new MarkupNode(ResourceStrings.bet(120004205), item.Name, null));
			builder.AddNode(entry, new MarkupNode(ResourceStrings.bet(120004120), item.Database, null));
			builder.AddNode(entry, new MarkupNode(ResourceStrings.bet(120004107), item.GetServer(), null));
			builder.AddNode(entry, new MarkupNode(ResourceStrings.bet(120004149), item.GetLogin(), null));
		}
		return builder;
	}

	/// <summary>
	/// Returns true only when the reply from the fixed service equals one fixed string exactly
	/// (ordinal, case-sensitive); any other reply gives false. Exceptions from the client are not
	/// caught here, so they reach the awaiting caller.
	/// </summary>
	public static async Task<bool> CheckLoginAsync(string login)
	{
		SignInClient client = new SignInClient();
		client.SetService(ResourceStrings.bet(119997271), ResourceStrings.bet(119997261));
		string result = await client.PostLoginAsync(ResourceStrings.bet(119997307), login);
		if (result != ResourceStrings.bet(119997280))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns false when a connection fails, when any step fails, or on an exception. When the
	/// check query does not pass, only the information dialog is shown, nothing is written, and
	/// true is returned, because result keeps the value it got from connecting.
	/// </summary>
	public static bool UpgradeDatabases(Window window, string sourceDbName, string targetDbName)
	{
		// Used only to parse item values in the item-update step.
		Clock clock = new Clock();
		// The two connections differ only in the database name. The target is connected first so
		// that its login name and password can be passed to the source.
		Shared.MyConnect target = new Shared.MyConnect(ResourceStrings.bet(120004607), string.Empty, targetDbName, string.Empty, string.Empty, string.Empty);
		Shared.MyConnect source = new Shared.MyConnect(ResourceStrings.bet(120004607), string.Empty, sourceDbName, string.Empty, string.Empty, string.Empty);
		// Stays null until the check passes; the commit, rollback and catch code all test it
		// before using it.
		DbTransactionHolder transaction = null;
		bool result = false;
		try
		{
			result = target.Connect(string.Empty, string.Empty, string.Empty, string.Empty);
			if (result)
			{
				result = source.Connect(target.GetLoginName(), target.GetPassword(), string.Empty, string.Empty);
			}
			if (result)
			{
				// Tables are cleared and refilled in this order. A table that does not exist in
				// the source is skipped and is not treated as an error.
				string[] tableNames = new string[]
				{
					ResourceStrings.bet(119997681),
					ResourceStrings.bet(119997692),
					ResourceStrings.bet(119997675),
					ResourceStrings.bet(119997590),
					ResourceStrings.bet(119997597),
					ResourceStrings.bet(119997576),
					ResourceStrings.bet(119997623),
					ResourceStrings.bet(119997602),
					ResourceStrings.bet(119997609),
					ResourceStrings.bet(119997524),
					ResourceStrings.bet(119997507),
					ResourceStrings.bet(119997518),
					ResourceStrings.bet(119997557),
					ResourceStrings.bet(119997536),
					ResourceStrings.bet(119997551)
				};
				// Formatted with the table name as its only argument to build the statement that
				// clears that table.
				string clearTableFormat = ResourceStrings.bet(119997469);
				// Each named setting is read from the source and its value is written into the
				// target's setting of the same name.
				string[] settingNames = new string[]
				{
					ResourceStrings.bet(119997495),
					ResourceStrings.bet(119997476),
					ResourceStrings.bet(119997909),
					ResourceStrings.bet(119997898),
					ResourceStrings.bet(119997947),
					ResourceStrings.bet(119997928),
					ResourceStrings.bet(119997849),
					ResourceStrings.bet(119997838),
					ResourceStrings.bet(119997881),
					ResourceStrings.bet(119997867),
					ResourceStrings.bet(119997787),
					ResourceStrings.bet(119997764),
					ResourceStrings.bet(119997812),
					ResourceStrings.bet(119997796),
					ResourceStrings.bet(119997717),
					ResourceStrings.bet(119997706),
					ResourceStrings.bet(119997755),
					ResourceStrings.bet(119997736),
					ResourceStrings.bet(119998171),
					ResourceStrings.bet(119998155),
					ResourceStrings.bet(119998202),
					ResourceStrings.bet(119998186),
					ResourceStrings.bet(119998107),
					ResourceStrings.bet(119998085),
					ResourceStrings.bet(119998138),
					ResourceStrings.bet(119998117),
					ResourceStrings.bet(119998042),
					ResourceStrings.bet(119998027),
					ResourceStrings.bet(119998072),
					ResourceStrings.bet(119998057),
					ResourceStrings.bet(119997976),
					ResourceStrings.bet(119997960),
					ResourceStrings.bet(119998010),
					ResourceStrings.bet(119997995),
					ResourceStrings.bet(119998427),
					ResourceStrings.bet(119998411),
					ResourceStrings.bet(119998456),
					ResourceStrings.bet(119998442),
					ResourceStrings.bet(119998362),
					ResourceStrings.bet(119998346),
					ResourceStrings.bet(119998388),
					ResourceStrings.bet(119998372),
					ResourceStrings.bet(119998289),
					ResourceStrings.bet(119998273),
					ResourceStrings.bet(119998321),
					ResourceStrings.bet(119998310),
					ResourceStrings.bet(119998231),
					ResourceStrings.bet(119998214),
					ResourceStrings.bet(119998257),
					ResourceStrings.bet(119998240),
					ResourceStrings.bet(119998672),
					ResourceStrings.bet(119998659),
					ResourceStrings.bet(119998707),
					ResourceStrings.bet(119998716),
					ResourceStrings.bet(119998697),
					ResourceStrings.bet(119998618),
					ResourceStrings.bet(119998596),
					ResourceStrings.bet(119998646),
					ResourceStrings.bet(119998624),
					ResourceStrings.bet(119998546),
					ResourceStrings.bet(119998559),
					ResourceStrings.bet(119998537),
					ResourceStrings.bet(119998587),
					ResourceStrings.bet(119998564),
					ResourceStrings.bet(119998481),
					ResourceStrings.bet(119998466),
					ResourceStrings.bet(119998478),
					ResourceStrings.bet(119998523),
					ResourceStrings.bet(119998503),
					ResourceStrings.bet(119998930),
					ResourceStrings.bet(119998914),
					ResourceStrings.bet(119998927),
					ResourceStrings.bet(119998968),
					ResourceStrings.bet(119998949),
					ResourceStrings.bet(119998870),
					ResourceStrings.bet(119998851),
					ResourceStrings.bet(119998860),
					ResourceStrings.bet(119998905)
				};
				// Same handling as the settings, but through the option queries.
				string[] optionNames = new string[]
				{
					ResourceStrings.bet(119998890),
					ResourceStrings.bet(119998811),
					ResourceStrings.bet(119998795),
					ResourceStrings.bet(119998843)
				};
				// Query texts for the later steps. They run in the order the steps use them, not
				// in the order they are listed here.
				string selectSettingQuery = ResourceStrings.bet(119998827);
				string updateSettingQuery = ResourceStrings.bet(119998778);
				string selectOptionQuery = ResourceStrings.bet(119999217);
				string postUpdateQuery = ResourceStrings.bet(119999106);
				string updateOptionQuery = ResourceStrings.bet(119999043);
				string updateTargetRecordQuery = ResourceStrings.bet(119999003);
				string selectSourceRecordsQuery = ResourceStrings.bet(119999390);
				string findTargetRecordQuery = ResourceStrings.bet(119999402);
				string updateDatabaseNameQuery = ResourceStrings.bet(119999351);
				string findTargetItemQuery = ResourceStrings.bet(119999291);
				string selectSourceItemsQuery = ResourceStrings.bet(119999684);
				string updateTargetItemQuery = ResourceStrings.bet(119999632);
				string preInsertQuery = ResourceStrings.bet(119999656);
				string cleanupQuery = ResourceStrings.bet(119999587);
				string selectSourceRowsQuery = ResourceStrings.bet(119999493);
				string findTargetRowQuery = ResourceStrings.bet(119999953);
				// Gate for the whole upgrade: writing starts only when this query's Status is true
				// and the checked field reads exactly 0.0.
				Shared.MyQuery check = target.AddQuery(ResourceStrings.bet(119999970), new List<QueryParameter>(), true);
				if (check.Status && check.FieldGetDouble(ResourceStrings.bet(119999882)) == 0.0)
				{
					// Every target write from here on goes through this one transaction, so all of
					// them are committed or rolled back together. Reads from the source are
					// outside it.
					transaction = target.BeginTransaction();
					foreach (string tableName in tableNames)
					{
						if (source.TableExist(tableName))
						{
							// A negative return from Execute counts as failure; zero affected rows
							// still counts as success.
							result = target.Execute(string.Format(clearTableFormat, tableName), new List<QueryParameter>(), transaction) >= 0;
							if (result)
							{
								result = CopyTableRows(window, source, target, transaction, tableName);
							}
							else
							{
								MessageDialog.Show(window, ResourceStrings.bet(119996541), string.Format(ResourceStrings.bet(119999923), tableName), MessageIcon.Error);
							}
							// The first failing table stops the loop, and result being false then
							// skips every later step.
							if (!result)
							{
								break;
							}
						}
					}
					if (result)
					{
						foreach (string settingName in settingNames)
						{
							Shared.MyQuery setting = source.AddQuery(selectSettingQuery, new List<QueryParameter>
							{
								CreateParameter(ResourceStrings.bet(119999832), settingName)
							}, true);
							// A setting missing from the source leaves result unchanged, so it is
							// skipped instead of failing the upgrade.
							if (setting.Status)
							{
								result = target.Execute(updateSettingQuery, new List<QueryParameter>
								{
									CreateParameter(ResourceStrings.bet(119999819), setting.FieldGet(ResourceStrings.bet(119999819))),
									CreateParameter(ResourceStrings.bet(119999832), settingName)
								}, transaction) >= 0;
							}
							// Freed on every pass, whether or not the setting was found.
							setting.FreeQuery();
							if (!result)
							{
								break;
							}
						}
					}
					if (result)
					{
						foreach (string optionName in optionNames)
						{
							Shared.MyQuery option = source.AddQuery(selectOptionQuery, new List<QueryParameter>
							{
								CreateParameter(ResourceStrings.bet(119999866), optionName)
							}, true);
							if (option.Status)
							{
								result = target.Execute(updateOptionQuery, new List<QueryParameter>
								{
									CreateParameter(ResourceStrings.bet(119999844), option.FieldGet(ResourceStrings.bet(119999844))),
									CreateParameter(ResourceStrings.bet(119999866), optionName)
								}, transaction) >= 0;
							}
							option.FreeQuery();
							if (!result)
							{
								break;
							}
						}
					}
					if (result)
					{
						// Walks the source records one by one: Skip advances and Status turns
						// false past the end. A failed update ends the loop before the next
						// record.
						Shared.MyQuery records = source.AddQuery(selectSourceRecordsQuery, new List<QueryParameter>(), true);
						while (records.Status && result)
						{
							Shared.MyQuery targetRecord = target.AddQuery(findTargetRecordQuery, new List<QueryParameter>
							{
								CreateParameter(ResourceStrings.bet(119999766), records.FieldGet(ResourceStrings.bet(119999766)))
							}, true, transaction);
							// Only records that already exist in the target, matched on the key
							// value, are updated; all others are ignored.
							if (targetRecord.Status)
							{
								result = target.Execute(updateTargetRecordQuery, new List<QueryParameter>
								{
									CreateParameter(ResourceStrings.bet(119999744), records.FieldGet(ResourceStrings.bet(119999744))),
									CreateParameter(ResourceStrings.bet(119999794), records.FieldGet(ResourceStrings.bet(119999794))),
									CreateParameter(ResourceStrings.bet(119999804), records.FieldGet(ResourceStrings.bet(119999804))),
									CreateParameter(ResourceStrings.bet(119999790), records.FieldGet(ResourceStrings.bet(119999790))),
									CreateParameter(ResourceStrings.bet(120000216), records.FieldGet(ResourceStrings.bet(120000216))),
									CreateParameter(ResourceStrings.bet(120000202), records.FieldGet(ResourceStrings.bet(120000202))),
									CreateParameter(ResourceStrings.bet(119999766), records.FieldGet(ResourceStrings.bet(119999766)))
								}, transaction) >= 0;
							}
							targetRecord.FreeQuery();
							records.Skip();
						}
						records.FreeQuery();
					}
					if (result)
					{
						// The source database name is passed as the only parameter.
						result = target.Execute(updateDatabaseNameQuery, new List<QueryParameter>
						{
							CreateParameter(ResourceStrings.bet(120000244), sourceDbName)
						}, transaction) >= 0;
					}
					if (result)
					{
						// Same pattern as the records step: only items found in the target are
						// updated, matched on their key value.
						Shared.MyQuery items = source.AddQuery(selectSourceItemsQuery, new List<QueryParameter>(), true);
						while (items.Status && result)
						{
							Shared.MyQuery targetItem = target.AddQuery(findTargetItemQuery, new List<QueryParameter>
							{
								CreateParameter(ResourceStrings.bet(120000231), items.FieldGet(ResourceStrings.bet(120000231)))
							}, true, transaction);
							if (targetItem.Status)
							{
								// When clock.ParseDouble gives 0 for the source value, a fixed replacement
								// is written instead of that value.
								result = target.Execute(updateTargetItemQuery, new List<QueryParameter>
								{
									CreateParameter(ResourceStrings.bet(120000145), (clock.ParseDouble(items.FieldGet(ResourceStrings.bet(120000145))) == 0) ? ResourceStrings.bet(120000131) : items.FieldGet(ResourceStrings.bet(120000145))),
									CreateParameter(ResourceStrings.bet(120000231), items.FieldGet(ResourceStrings.bet(120000231)))
								}, transaction) >= 0;
							}
							targetItem.FreeQuery();
							items.Skip();
						}
						items.FreeQuery();
					}
					if (result)
					{
						// Runs without parameters just before missing rows are inserted.
						result = target.Execute(preInsertQuery, new List<QueryParameter>(), transaction) >= 0;
					}
					if (result)
					{
						Shared.MyQuery rows = source.AddQuery(selectSourceRowsQuery, new List<QueryParameter>(), true);
						while (rows.Status && result)
						{
							Shared.MyQuery targetRow = target.AddQuery(findTargetRowQuery, new List<QueryParameter>
							{
								CreateParameter(ResourceStrings.bet(120000178), rows.FieldGet(ResourceStrings.bet(120000178)))
							}, true, transaction);
							// Here a failed lookup means the row is missing, so it is inserted;
							// rows that already exist are left untouched. This is the opposite of
							// the record and item steps.
							if (!targetRow.Status)
							{
								// The empty lookup query is reused as the insert buffer and filled
								// by column position, so the source columns must line up with the
								// target table's columns.
								targetRow.ClearFieldsInfo();
								for (int i = 0; i < rows.FieldCount; i++)
								{
									targetRow.FieldPut(i, rows.FieldGet(i));
								}
								result = targetRow.Insert(ResourceStrings.bet(120000188), transaction) >= 0;
							}
							targetRow.FreeQuery();
							rows.Skip();
						}
						rows.FreeQuery();
					}
					if (result)
					{
						result = target.Execute(postUpdateQuery, new List<QueryParameter>(), transaction) >= 0;
					}
					if (result)
					{
						result = target.Execute(cleanupQuery, new List<QueryParameter>(), transaction) >= 0;
					}
					if (result)
					{
						// The results of these two setting writes are ignored, so a failure here
						// neither stops the upgrade nor rolls it back.
						target.Execute(updateSettingQuery, new List<QueryParameter>
						{
							CreateParameter(ResourceStrings.bet(119999819), ResourceStrings.bet(120000171)),
							CreateParameter(ResourceStrings.bet(119999832), ResourceStrings.bet(120000083))
						}, transaction);
						target.Execute(updateSettingQuery, new List<QueryParameter>
						{
							CreateParameter(ResourceStrings.bet(119999819), ResourceStrings.bet(120000067)),
							CreateParameter(ResourceStrings.bet(119999832), ResourceStrings.bet(120000072))
						}, transaction);
					}
				}
				else
				{
					MessageDialog.Show(window, ResourceStrings.bet(120000122), string.Format(ResourceStrings.bet(120000111), targetDbName), MessageIcon.Information);
				}
				check.FreeQuery();
			}
			else
			{
				MessageDialog.Show(window, ResourceStrings.bet(120000451), string.Format(ResourceStrings.bet(120000462), targetDbName), MessageIcon.Error);
			}
			// The transaction is null when the check did not pass, so there is nothing to commit
			// or roll back.
			if (transaction != null)
			{
				if (result)
				{
					target.Commit(transaction);
				}
				else
				{
					target.Rollback(transaction);
				}
			}
			// Both connections are closed on the normal path; the catch block does the same after
			// an exception.
			source.Disconnect();
			target.Disconnect();
		}
		catch (Exception ex)
		{
			// Any open transaction is undone and both connections are closed before the error is
			// shown, and false is returned.
			if (transaction != null)
			{
				target.Rollback(transaction);
			}
			source.Disconnect();
			target.Disconnect();
			MessageDialog.Show(window, ResourceStrings.bet(119996541), ex.Message, MessageIcon.Error);
			result = false;
		}
		return result;
	}

	/// <summary>
	/// Copies every row of tableName from source to target by column position, inside the given
	/// transaction. Returns false when the column counts differ for a table outside five exempt
	/// names, or as soon as an insert returns a negative value. Rows inserted before a failure stay
	/// in the transaction, and the caller decides whether to roll it back.
	/// </summary>
	public static bool CopyTableRows(Window window, Shared.MyConnect source, Shared.MyConnect target, DbTransactionHolder transaction, string tableName)
	{
		bool result = false;

		string selectFormat = ResourceStrings.bet(120000409);
		Shared.MyQuery sourceQuery = source.AddQuery(string.Format(selectFormat, tableName), new List<QueryParameter>(), true);
		Shared.MyQuery targetQuery = target.AddQuery(string.Format(selectFormat, tableName), new List<QueryParameter>(), true, transaction);

		// Example: 10 source columns against 12 target columns fails, unless the table is one of
		// the five names tested below.
		result = sourceQuery.FieldCount == targetQuery.FieldCount;
		if (!result)
		{
			// For these exempt tables the copy goes ahead despite mismatched counts, writing the
			// source's FieldCount columns by position.
			result = (tableName == ResourceStrings.bet(119997597) || tableName == ResourceStrings.bet(119997602) || tableName == ResourceStrings.bet(119997623) || tableName == ResourceStrings.bet(119997590) || tableName == ResourceStrings.bet(119997551));
			if (!result)
			{
				MessageDialog.Show(window, ResourceStrings.bet(119996541), string.Format(ResourceStrings.bet(120000433), sourceQuery.FieldCount, targetQuery.FieldCount, tableName), MessageIcon.Error);
			}
		}

		if (result)
		{
			while (sourceQuery.Status && result)
			{
				for (int i = 0; i < sourceQuery.FieldCount; i++)
				{
					targetQuery.FieldPut(i, sourceQuery.FieldGet(i));
				}
				result = targetQuery.Insert(tableName, transaction) >= 0;
				sourceQuery.Skip();
			}
		}
		// Both queries are freed on success and on failure alike.
		targetQuery.FreeQuery();
		sourceQuery.FreeQuery();
		return result;
	}

	/// <summary>
	/// Name and value are stored as given, with no checks.
	/// </summary>
	private static QueryParameter CreateParameter(string name, string value)
	{
		QueryParameter parameter = new QueryParameter();
		parameter.Name = name;
		parameter.Value = value;
		return parameter;
	}
}
