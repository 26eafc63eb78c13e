using System.Data.OleDb;

/// <summary>
/// Carries one database transaction between MyConnect, MyQuery and their callers. It holds none
/// until SetTransaction is called.
/// </summary>
public class DbTransactionHolder
{
    private OleDbTransaction transaction;

    public void SetTransaction(OleDbTransaction value)
    {
        transaction = value;
    }

    public OleDbTransaction GetTransaction()
    {
        return transaction;
    }
}
