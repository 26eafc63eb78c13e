/// <summary>
/// One entry of the database list that DatabaseUpgrader.BuildSchemaTree writes out: its name, its
/// database, and the server and login it is reached with.
/// </summary>
internal sealed class DatabaseEntry
{
	private readonly string server;
	private readonly string login;

	public DatabaseEntry(string name, string database, string server, string login)
	{
		Name = name;
		Database = database;
		this.server = server;
		this.login = login;
	}

	public string Name { get; set; }

	public string Database { get; set; }

	public string GetServer()
	{
		return server;
	}

	public string GetLogin()
	{
		return login;
	}
}
