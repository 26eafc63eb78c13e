/*
 * Runs SQL through OLE DB on a MyConnect connection, walks the result rows and keeps the current
 * row as one string per column, then builds parameterized INSERT and UPDATE statements from that
 * string buffer. A query is opened by a constructor or SetQueryStringTbl, which execute the reader
 * and register the instance in db.OpenedQuery. Skip then copies each row into the buffer, and the
 * FieldPut overloads edit values and null flags. Insert, Update, Delete and Execute run statements
 * inside a DbTransactionHolder. Failures are caught, logged, stored in LastError and reported
 * through Status or the return value. FreeQuery closes the reader and unregisters the instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Text;

namespace Shared
{
    /// <summary>
    /// One instance holds one open reader at a time. The name, value and null arrays are sized once
    /// by the constructor and reused by every later query on the same instance.
    /// </summary>
    public class MyQuery
    {
        /// <summary>
        /// Skip sets this to whether a row is current, and the SQL methods set it true on success
        /// and false in their catch. The constructors set it only through Skip or their catch, so
        /// with Step false it keeps its default false.
        /// </summary>
        public bool Status;
        public int FieldCount;
        /// <summary>
        /// Copied from RecordsAffected, which ADO.NET reports as -1 for a SELECT, so it is not the
        /// number of fetched rows.
        /// </summary>
        public int RowCount;
        private string queryString;
        private bool step;

        /// <summary>
        /// Column names in reader order. FieldPos, FieldGetBuffer, the name-based FieldPut
        /// overloads and FillFieldsValue all walk this array with an exact, case-sensitive
        /// comparison, and the first match wins.
        /// </summary>
        private readonly string[] fieldNames;

        /// <summary>
        /// The current row as text, filled by Skip and edited by FieldPut. Insert and Update leave
        /// out any column whose entry here is null or empty.
        /// </summary>
        private readonly string[] fieldValues;

        /// <summary>
        /// Per-column flags that Update turns into "= null" for columns whose value is empty. They
        /// are reset to false only when a query is opened, or by FieldPut(string, string, bool)
        /// with an empty value and setNull false.
        /// </summary>
        private readonly bool[] fieldNulls;

        public OleDbDataReader OleReader;
        public MyConnect db;
        private OleDbCommand command;

        /// <summary>
        /// Captured once at construction, so the group separator stripped by the double FieldPut
        /// overloads follows the culture that was current then.
        /// </summary>
        private readonly NumberFormatInfo numberFormat = CultureInfo.CurrentCulture.NumberFormat;
        private readonly Clock clock = new Clock();
        public string LastError = string.Empty;
        /// <summary>
        /// Copies of the parameters the query was opened with. SetQueryStringTbl binds these first,
        /// before userFilterParameters, every time it reopens the query.
        /// </summary>
        private readonly List<QueryParameter> rowChangeParameters = new List<QueryParameter>();

        private readonly List<QueryParameter> userFilterParameters = new List<QueryParameter>();


        /// <summary>
        /// Executes the SQL at once. Each parameter is bound to the command and also copied into
        /// rowChangeParameters, so Refresh can bind the same values again.
        /// </summary>
        public MyQuery(MyConnect db, string SqlCommand, List<QueryParameter> parameter, bool Step)
        {
            try
            {
                this.db = db;
                // Lets callers write identifiers in backticks; every backtick becomes the
                // separator character configured for the active database type.
                queryString = SqlCommand.Replace('`', db.Separator[db.DATABASE]);
                step = Step;
                command = new OleDbCommand(queryString, db.Connection)
                {
                    UpdatedRowSource = UpdateRowSource.None
                };
                foreach (QueryParameter item in parameter)
                {
                    rowChangeParameters.Add(new QueryParameter
                    {
                        Name = item.Name,
                        Value = item.Value
                    });
                    // OLE DB binds parameters by position rather than by name, so the list order
                    // must match the order of the placeholders in SqlCommand.
                    command.Parameters.Add(new OleDbParameter(item.Name, item.Value));
                }
                OleReader = command.ExecuteReader();
                // The instance joins db.OpenedQuery only after ExecuteReader has returned.
                db.OpenedQuery.Add(this);
                RowCount = OleReader.RecordsAffected;
                FieldCount = OleReader.FieldCount;
                fieldNames = new string[FieldCount];
                fieldValues = new string[FieldCount];
                fieldNulls = new bool[FieldCount];
                for (int i = 0; i < FieldCount; i++)
                {
                    fieldNames[i] = OleReader.GetName(i);
                    fieldValues[i] = string.Empty;
                    fieldNulls[i] = false;
                }
                // With Step false the buffer holds empty strings until the caller calls Skip.
                if (Step)
                {
                    Skip();
                }
            }
            catch (Exception ex)
            {
                // The error is logged with a resource text followed by the SQL exactly as passed
                // in.
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120004946) + SqlCommand);
                Status = false;
            }
        }
        /// <summary>
        /// Same flow as the first constructor, but the command is enlisted in the holder's
        /// transaction and uses UpdateRowSource.Both.
        /// </summary>
        public MyQuery(MyConnect db, DbTransactionHolder transaction, string SqlCommand, List<QueryParameter> parameter, bool Step)
        {
            try
            {
                this.db = db;
                queryString = SqlCommand.Replace('`', db.Separator[db.DATABASE]);
                step = Step;
                command = new OleDbCommand(queryString, db.Connection)
                {
                    UpdatedRowSource = UpdateRowSource.Both
                };
                foreach (QueryParameter item in parameter)
                {
                    rowChangeParameters.Add(new QueryParameter
                    {
                        Name = item.Name,
                        Value = item.Value
                    });
                    command.Parameters.Add(new OleDbParameter(item.Name, item.Value));
                }
                // ADO.NET refuses to execute a command whose connection has a pending local
                // transaction unless Transaction is set, so this must happen before ExecuteReader.
                command.Transaction = transaction.GetTransaction();
                OleReader = command.ExecuteReader();
                db.OpenedQuery.Add(this);
                RowCount = OleReader.RecordsAffected;
                FieldCount = OleReader.FieldCount;
                fieldNames = new string[FieldCount];
                fieldValues = new string[FieldCount];
                fieldNulls = new bool[FieldCount];
                for (int i = 0; i < FieldCount; i++)
                {
                    fieldNames[i] = OleReader.GetName(i);
                    fieldValues[i] = string.Empty;
                    fieldNulls[i] = false;
                }
                if (Step)
                {
                    Skip();
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120004934) + SqlCommand);
                Status = false;
            }
        }

        /// <summary>
        /// Replaces the list rather than appending to it. Each item is copied into a new
        /// QueryParameter, so later edits to the caller's list do not change what is bound. The new
        /// values take effect only on the next SetQueryStringTbl or Refresh.
        /// </summary>
        public void SetRowChangeParameter(List<QueryParameter> par)
        {
            rowChangeParameters.Clear();
            foreach (QueryParameter item in par)
            {
                rowChangeParameters.Add(new QueryParameter
                {
                    Name = item.Name,
                    Value = item.Value
                });
            }
        }

        public void SetUserFilterParameter(List<QueryParameter> par)
        {
            userFilterParameters.Clear();
            foreach (QueryParameter item in par)
            {
                userFilterParameters.Add(new QueryParameter
                {
                    Name = item.Name,
                    Value = item.Value
                });
            }
        }

        /// <summary>
        /// Reopens the instance with new SQL on the same connection. The parameters come from the
        /// two stored lists, not from the caller.
        /// </summary>
        public bool SetQueryStringTbl(string SqlCommand, bool Step = false)
        {
            bool result = false;
            try
            {
                string sqlCommand = SqlCommand.Replace('`', db.Separator[db.DATABASE]);
                // Closing the previous reader first also removes this instance from
                // db.OpenedQuery, so the Add below leaves a single entry.
                FreeQuery();
                command = new OleDbCommand(sqlCommand, db.Connection)
                {
                    UpdatedRowSource = UpdateRowSource.Both
                };
                foreach (QueryParameter item in rowChangeParameters)
                {
                    command.Parameters.Add(new OleDbParameter(item.Name, item.Value));
                }
                foreach (QueryParameter item in userFilterParameters)
                {
                    command.Parameters.Add(new OleDbParameter(item.Name, item.Value));
                }
                OleReader = command.ExecuteReader();
                db.OpenedQuery.Add(this);
                RowCount = OleReader.RecordsAffected;
                FieldCount = OleReader.FieldCount;
                // The arrays keep the size set by the constructor, so the new SQL is expected to
                // return the same columns; a wider result throws here and ends in the catch with
                // false.
                for (int i = 0; i < FieldCount; i++)
                {
                    fieldNames[i] = OleReader.GetName(i);
                    fieldValues[i] = string.Empty;
                    fieldNulls[i] = false;
                }
                // Stores the text before backtick replacement, so Refresh passes the caller's
                // original text and the replacement runs again.
                queryString = SqlCommand;
                if (Step)
                {
                    Skip();
                }
                result = true;
                Status = true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120004984) + SqlCommand);
                Status = false;
            }
            return result;
        }

        /// <summary>
        /// Re-executes the stored SQL with the current parameter lists, for example after
        /// SetUserFilterParameter. Step true loads the first row into the buffer.
        /// </summary>
        public bool Refresh(bool Step = false)
        {
            return SetQueryStringTbl(queryString, Step);
        }

        public string GetQueryString()
        {
            return queryString;
        }

        /// <summary>
        /// Empties only the values; the null flags keep their state.
        /// </summary>
        public void ClearFieldsInfo()
        {
            int index = 0;
            foreach (string name in fieldNames)
            {
                fieldValues[index++] = string.Empty;
            }
        }

        /// <summary>
        /// Reads the live reader, not the buffer, so it needs a current row; a database null
        /// becomes "" through DBNull's ToString.
        /// </summary>
        public string FieldGet(string FieldName)
        {
            return OleReader[FieldName].ToString();
        }

        /// <summary>
        /// Buffered counterpart of FieldGet, returning "" when no column has that exact name.
        /// </summary>
        public string FieldGetBuffer(string FieldName)
        {
            int index = 0;
            foreach (string name in fieldNames)
            {
                if (name == FieldName)
                {
                    return fieldValues[index];
                }
                index++;
            }
            return string.Empty;
        }

        /// <summary>
        /// TryParse uses the current culture and leaves 0 on failure, so a null column (text "")
        /// reads as 0.
        /// </summary>
        public double FieldGetDouble(string FieldName)
        {
            double.TryParse(OleReader[FieldName].ToString(), out var result);
            return result;
        }

        /// <summary>
        /// What comes back for a null column, whose text is "", depends on clock.ParseDate.
        /// </summary>
        public DateTime FieldGetDate(string FieldName)
        {
            return clock.ParseDate(OleReader[FieldName].ToString());
        }
        /// <summary>
        /// bool.TryParse accepts only "True" or "False" in any letter case, so text such as "1" or
        /// "" gives false.
        /// </summary>
        public bool FieldGetBool(string FieldName)
        {
            bool.TryParse(OleReader[FieldName].ToString(), out var result);
            return result;
        }

        public string GetType(int FieldPos)
        {
            return OleReader.GetDataTypeName(FieldPos);
        }

        /// <summary>
        /// Converts the column to text according to the provider's type name. Positions at or
        /// beyond FieldCount, and database nulls, give "". Numeric branches format with the current
        /// culture, datetimes go through clock.Datum, and any unmatched type name is read with
        /// GetString.
        /// </summary>
        public string FieldGet(int FieldPos)
        {
            string result;
            if (FieldCount > FieldPos)
            {
                string dataTypeName = OleReader.GetDataTypeName(FieldPos);
                if (!OleReader.IsDBNull(FieldPos))
                {
                    if (dataTypeName == "SMALLINT" || dataTypeName == "INTEGER" || dataTypeName == "COUNTER" || dataTypeName == "AUTOINCREMENT")
                    {
                        result = OleReader.GetValue(FieldPos).ToString();
                    }
                    else if (dataTypeName == "CURRENCY" || dataTypeName == "DECIMAL" || dataTypeName == "NUMERIC")
                    {
                        result = OleReader.GetDecimal(FieldPos).ToString();
                    }
                    else if (dataTypeName == "SHORT")
                    {
                        result = OleReader.GetInt16(FieldPos).ToString();
                    }
                    else if (dataTypeName == "INT")
                    {
                        result = OleReader.GetInt32(FieldPos).ToString();
                    }
                    else if (dataTypeName == "INT64")
                    {
                        result = OleReader.GetInt64(FieldPos).ToString();
                    }
                    else if (dataTypeName == "SINGLE" || dataTypeName == "REAL" || dataTypeName == "FLOAT" || dataTypeName == "LONGFLOAT" || dataTypeName == "DOUBLE" || dataTypeName == "FLOATING")
                    {
                        result = OleReader.GetDouble(FieldPos).ToString();
                    }
                    else if (dataTypeName == "BIT")
                    {
                        // A BIT column becomes "1" for true and "0" for false.
                        result = ((OleReader.GetBoolean(FieldPos).ToString().ToLower() == "true") ? "1" : "0");
                    }
                    else if (dataTypeName == "DATETIME" || dataTypeName == "DATE" || dataTypeName == "DATE/TIME" || dataTypeName == "DATE TIME" || dataTypeName == "TIMESTAMP")
                    {
                        result = clock.Datum(OleReader.GetDateTime(FieldPos));
                    }
                    else
                    {
                        result = OleReader.GetString(FieldPos);
                    }
                }
                else
                {
                    result = string.Empty;
                }
            }
            else
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Writes by position; when Pos is at or beyond FieldCount it returns false and leaves the
        /// buffer untouched.
        /// </summary>
        public bool FieldPut(int Pos, string Value)
        {
            bool result = FieldCount > Pos;
            if (result)
            {
                fieldValues[Pos] = Value;
            }
            return result;
        }

        public bool FieldPut(string FieldName, string Value)
        {
            bool result = false;
            int index = 0;
            foreach (string name in fieldNames)
            {
                if (name == FieldName)
                {
                    fieldValues[index] = Value;
                    result = true;
                    break;
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// Formats a double into the buffer. Zero is handled separately, and other values are
        /// fixed-point text with Decimal digits.
        /// </summary>
        public bool FieldPut(int Pos, double Value, int Decimal = 0, bool setNull = false)
        {
            bool result = FieldCount > Pos;
            if (result)
            {
                // With setNull, zero only raises the null flag and the old buffer text stays.
                // Update uses a non-empty value before it looks at the flag, so that text would
                // still be written.
                if (Value == 0.0)
                {
                    if (setNull)
                    {
                        fieldNulls[Pos] = setNull;
                    }
                    else
                    {
                        fieldValues[Pos] = "0";
                    }
                }
                else if (db.GetDatabaseType() == "MARIADB")
                {
                    // Example: Value 1234.5 and Decimal 2 under a culture with a comma decimal
                    // mark give "1234,50". For MARIADB that becomes "1234.50"; other types keep
                    // the comma.
                    fieldValues[Pos] = Value.ToString("F" + Decimal).Replace(numberFormat.NumberGroupSeparator, "").Replace(',', '.');
                }
                else
                {
                    fieldValues[Pos] = Value.ToString("F" + Decimal).Replace(numberFormat.NumberGroupSeparator, "");
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Name-based twin of the positional double overload; it returns false when no column has
        /// the name.
        /// </summary>
        public bool FieldPut(string FieldName, double Value, int Decimal = 0, bool setNull = false)
        {
            bool result = false;
            int index = 0;
            foreach (string name in fieldNames)
            {
                if (name == FieldName)
                {
                    if (Value == 0.0)
                    {
                        if (setNull)
                        {
                            fieldNulls[index] = setNull;
                        }
                        else
                        {
                            fieldValues[index] = "0";
                        }
                    }
                    else if (db.GetDatabaseType() == "MARIADB")
                    {
                        fieldValues[index] = Value.ToString("F" + Decimal).Replace(numberFormat.NumberGroupSeparator, "").Replace(',', '.');
                    }
                    else
                    {
                        fieldValues[index] = Value.ToString("F" + Decimal).Replace(numberFormat.NumberGroupSeparator, "");
                    }
                    result = true;
                    break;
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// An empty Value sets the flag to setNull, so passing false clears an earlier null
        /// request. A non-empty Value leaves the flag as it was.
        /// </summary>
        public bool FieldPut(string FieldName, string Value, bool setNull)
        {
            bool result = false;
            int index = 0;
            foreach (string name in fieldNames)
            {
                if (name == FieldName)
                {
                    fieldValues[index] = Value;
                    if (Value == string.Empty)
                    {
                        fieldNulls[index] = setNull;
                    }
                    result = true;
                    break;
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// Empty text marks the column null. Otherwise the text is parsed and re-rendered through
        /// clock.Datum, so the buffer holds one date format.
        /// </summary>
        public bool FieldPutDate(string FieldName, string Value)
        {
            bool result = false;
            int index = 0;
            foreach (string name in fieldNames)
            {
                if (name == FieldName)
                {
                    if (Value == string.Empty)
                    {
                        fieldValues[index] = string.Empty;
                        fieldNulls[index] = true;
                    }
                    else
                    {
                        DateTime dateTime = clock.ParseDate(Value);
                        // A parsed result in year 1, which is the year of default(DateTime),
                        // counts as no date and becomes null.
                        if (dateTime.Year != 1)
                        {
                            fieldValues[index] = clock.Datum(dateTime);
                        }
                        else
                        {
                            fieldValues[index] = string.Empty;
                            fieldNulls[index] = true;
                        }
                    }
                    result = true;
                    break;
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// Overload resolution forwards to the DateTime version of FieldPutDate.
        /// </summary>
        public bool FieldPut(string FieldName, DateTime Value)
        {
            return FieldPutDate(FieldName, Value);
        }

        /// <summary>
        /// Year 1 marks no date, so default(DateTime) stores "" with the null flag set.
        /// </summary>
        public bool FieldPutDate(string FieldName, DateTime Value)
        {
            bool result = false;
            int index = 0;
            foreach (string name in fieldNames)
            {
                if (name == FieldName)
                {
                    if (Value.Year == 1)
                    {
                        fieldValues[index] = string.Empty;
                        fieldNulls[index] = true;
                    }
                    else
                    {
                        fieldValues[index] = clock.Datum(Value);
                    }
                    result = true;
                    break;
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// Returns "" for negative positions and for positions at or beyond FieldCount.
        /// </summary>
        public string FieldName(int Pos)
        {
            if (Pos >= 0 && FieldCount > Pos)
            {
                return fieldNames[Pos];
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns -1 when no column matches; callers such as SetNull check for it.
        /// </summary>
        public int FieldPos(string FieldName)
        {
            int index = 0;
            foreach (string name in fieldNames)
            {
                if (name == FieldName)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Sets only the flag and ignores unknown names. The value is not cleared, so Update writes
        /// null only while the buffer entry is empty.
        /// </summary>
        public void SetNull(string fieldName)
        {
            int pos = FieldPos(fieldName);
            if (pos >= 0)
            {
                fieldNulls[pos] = true;
            }
        }

        /// <summary>
        /// Advances one row and copies it into the buffer. When the result has no rows, the buffer
        /// is cleared. After the last row, Read returns false and the buffer keeps the last row's
        /// values while Status turns false. Callers loop as while (Status) { ...; Skip(); }.
        /// </summary>
        public bool Skip()
        {
            if (OleReader.HasRows)
            {
                Status = OleReader.Read();
                if (Status)
                {
                    FillFieldsValue();
                }
            }
            else
            {
                ClearFieldsInfo();
                Status = false;
            }
            return Status;
        }

        public void FillFieldsValue()
        {
            int index = 0;
            foreach (string name in fieldNames)
            {
                // Each value is fetched by column name, not by position, and database nulls become
                // "".
                fieldValues[index] = OleReader[name].ToString();
                index++;
            }
        }

        /// <summary>
        /// Only for MARIADB, it sends "commit;" through Execute on the given transaction. Execute
        /// catches its own failures, so this catch covers the database-type check.
        /// </summary>
        public void CursorCloseOnCommit(DbTransactionHolder transaction)
        {
            try
            {
                if (db.GetDatabaseType() == "MARIADB")
                {
                    List<QueryParameter> par = new List<QueryParameter>();
                    Execute("commit;", par, transaction);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Status = false;
            }
        }

        /// <summary>
        /// Inserts one row built from the non-empty buffer entries. Null flags are ignored here, so
        /// empty columns are left out of the statement entirely. Returns the affected count, or -1
        /// on failure.
        /// </summary>
        public int Insert(string Table, DbTransactionHolder transaction)
        {
            int result = -1;
            try
            {
                string text = $"INSERT INTO `{Table}` (";
                // The three loops use the same condition, so the i-th column, the i-th "@p" and
                // the i-th parameter line up for positional binding. Example: A="1", B="", C="x"
                // give two columns, "@p,@p" and the parameters A then C.
                for (int i = 0; i < FieldCount; i++)
                {
                    if (fieldValues[i] != null && fieldValues[i] != string.Empty)
                    {
                        text = text + db.Separator[db.DATABASE] + fieldNames[i] + db.Separator[db.DATABASE] + ", ";
                    }
                }
                // Drops the trailing ", ". If no value is non-empty, this cuts into the opening
                // text instead, the statement cannot run, and the catch returns -1.
                text = text.Substring(0, text.Length - 2);
                text += ") VALUES (";
                for (int j = 0; j < FieldCount; j++)
                {
                    if (fieldValues[j] != null && fieldValues[j] != string.Empty)
                    {
                        text += "@p,";
                    }
                }
                text = text.Substring(0, text.Length - 1) + ");";
                OleDbCommand oleDbCommand = new OleDbCommand(text, db.Connection)
                {
                    Transaction = transaction.GetTransaction()
                };
                for (int k = 0; k < FieldCount; k++)
                {
                    if (fieldValues[k] != null && fieldValues[k] != string.Empty)
                    {
                        oleDbCommand.Parameters.Add(new OleDbParameter(fieldNames[k], fieldValues[k]));
                    }
                }
                result = oleDbCommand.ExecuteNonQuery();
                // ExecuteNonQuery returns the affected row count, and any count of zero or more
                // counts as success.
                Status = result >= 0;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120005484) + queryString);
                Status = false;
            }
            return result;
        }

        /// <summary>
        /// Builds SET from the buffer: non-empty values become parameters, and empty values with a
        /// null flag become "= null". Other columns are skipped.
        /// </summary>
        public int Update(string Table, string WhereCommand, List<QueryParameter> par, DbTransactionHolder transaction)
        {
            int result = -1;
            string text = string.Empty;
            try
            {
                string whereText = WhereCommand.Replace('`', db.Separator[db.DATABASE]);
                text = $"UPDATE `{Table}` SET ";
                for (int i = 0; i < FieldCount; i++)
                {
                    if (fieldValues[i] != null && fieldValues[i] != string.Empty)
                    {
                        text = text + db.Separator[db.DATABASE] + fieldNames[i] + db.Separator[db.DATABASE] + " = @p,";
                    }
                    else if (fieldNulls[i])
                    {
                        text = text + db.Separator[db.DATABASE] + fieldNames[i] + db.Separator[db.DATABASE] + " = null,";
                    }
                }
                // Drops the trailing comma and appends WhereCommand as given, so it must bring its
                // own WHERE keyword or be empty.
                text = text.Substring(0, text.Length - 1) + "  " + whereText;
                OleDbCommand oleDbCommand = new OleDbCommand(text, db.Connection)
                {
                    Transaction = transaction.GetTransaction()
                };
                // The SET values are bound first in column order, then par, matching the
                // placeholder order of SET followed by the condition.
                for (int j = 0; j < FieldCount; j++)
                {
                    if (fieldValues[j] != null && fieldValues[j] != string.Empty)
                    {
                        oleDbCommand.Parameters.Add(new OleDbParameter(fieldNames[j], fieldValues[j]));
                    }
                }
                foreach (QueryParameter item in par)
                {
                    oleDbCommand.Parameters.Add(new OleDbParameter(item.Name, item.Value));
                }
                // For MARIADB the commit statement runs on the same transaction before the update
                // executes.
                CursorCloseOnCommit(transaction);
                result = oleDbCommand.ExecuteNonQuery();
                // Status is true even when no row matched; the count is in result.
                Status = true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120005854) + text);
                Status = false;
            }
            return result;
        }

        /// <summary>
        /// The condition and par are used as given, and an empty WhereCommand leaves the DELETE
        /// without a condition. Returns the affected count, or -1 on failure.
        /// </summary>
        public int Delete(string Table, string WhereCommand, List<QueryParameter> par, DbTransactionHolder transaction)
        {
            int result = -1;
            try
            {
                string text = WhereCommand.Replace('`', db.Separator[db.DATABASE]);
                OleDbCommand oleDbCommand = new OleDbCommand("DELETE FROM `" + Table + "` " + text, db.Connection)
                {
                    Transaction = transaction.GetTransaction()
                };
                foreach (QueryParameter item in par)
                {
                    oleDbCommand.Parameters.Add(new OleDbParameter(item.Name, item.Value));
                }
                result = oleDbCommand.ExecuteNonQuery();
                Status = true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120005870) + queryString);
                Status = false;
            }
            return result;
        }

        /// <summary>
        /// Runs any non-query statement in the transaction after backtick replacement, with par
        /// bound in list order.
        /// </summary>
        public int Execute(string SqlCommand, List<QueryParameter> par, DbTransactionHolder transaction)
        {
            int result = -1;
            try
            {
                OleDbCommand oleDbCommand = new OleDbCommand(SqlCommand.Replace('`', db.Separator[db.DATABASE]), db.Connection)
                {
                    Transaction = transaction.GetTransaction()
                };
                foreach (QueryParameter item in par)
                {
                    oleDbCommand.Parameters.Add(new OleDbParameter(item.Name, item.Value));
                }
                result = oleDbCommand.ExecuteNonQuery();
                Status = true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120005789) + SqlCommand);
                Status = false;
            }
            return result;
        }

        /// <summary>
        /// Only an open reader is closed and unregistered, so a second call finds null and does
        /// nothing.
        /// </summary>
        public void FreeQuery()
        {
            if (OleReader != null && !OleReader.IsClosed)
            {
                OleReader.Close();
                OleReader = null;
                db.OpenedQuery.Remove(this);
            }
        }

        /// <summary>
        /// Writes the remaining rows as an HTML table, starting from the current row. Columns 0 to
        /// max_column-1 come from field, and the optional desc provides headers. An optional totals
        /// row sums the flagged numeric columns. Returns true only when the file was opened and
        /// fully written.
        /// </summary>
        public bool SaveToHTML(string FileName, string title, string[] desc, string[] field, long max_column, bool[] iSum = null)
        {
            string typeName = null;
            int column = 0;
            LogFile file = null;
            string line = null;
            string rowStart = null;
            string rowEnd = null;
            int fieldPos = 0;
            double[] sums = null;
            bool result = false;
            try
            {
                // If Open fails there is no exception, so the method returns false without
                // logging.
                file = new LogFile(FileName, 512);
                if (file.Open(FileMode.Create))
                {
                    string documentStart = "<tr>";
                    string titleFormat = ResourceStrings.bet(120005949);
                    string tableStart = "<table>";
                    string headerEnd = "</tr>";
                    string tableEnd = "</table>";
                    rowStart = "<tr>";
                    rowEnd = "</tr>";
                    string headerCell = "<th>{0}</th>";
                    string textCell = "<td>{0}</td>";
                    string numberCell = "<td align=\"right\">{0}</td>";
                    // desc, field and iSum, when given, each need at least max_column entries,
                    // because every loop indexes them by column.
                    sums = new double[max_column];
                    for (column = 0; column < max_column; column++)
                    {
                        sums[column] = 0.0;
                    }
                    line = documentStart;
                    file.WriteText(line, 0, line.Length);
                    line = string.Format(titleFormat, title);
                    file.WriteText(line, 0, line.Length);
                    file.WriteText(tableStart, 0, tableStart.Length);
                    file.WriteText(headerEnd, 0, headerEnd.Length);
                    file.WriteText(rowStart, 0, rowStart.Length);
                    for (column = 0; column < max_column; column++)
                    {
                        // Headers come from desc when it is given, otherwise from the reader's
                        // column names at the same position.
                        line = string.Format(headerCell, (desc != null) ? desc[column] : fieldNames[column]);
                        file.WriteText(line, 0, line.Length);
                    }
                    file.WriteText(rowEnd, 0, rowEnd.Length);
                    // The caller must already have a current row, through Step or Skip. Each pass
                    // ends with Skip, so the loop stops after the last row, and a false Status at
                    // the start writes only the header.
                    while (Status)
                    {
                        file.WriteText(rowStart, 0, rowStart.Length);
                        for (column = 0; column < max_column; column++)
                        {
                            fieldPos = FieldPos(field[column]);
                            typeName = GetType(fieldPos);
                            // This check reads the live reader by name; a database null yields "",
                            // so it renders as an empty text cell.
                            if (FieldGet(field[column]).Length == 0)
                            {
                                line = string.Format(textCell, "");
                            }
                            else if (typeName == "CURRENCY" || typeName == "DECIMAL" || typeName == "NUMERIC")
                            {
                                // The decimal point becomes a comma for display, for example
                                // "12.5" becomes "12,5"; text that already uses a comma passes
                                // through unchanged.
                                line = string.Format(numberCell, FieldGet(fieldPos).Replace('.', ','));
                            }
                            else if (typeName == "SINGLE" || typeName == "REAL" || typeName == "FLOAT" || typeName == "LONGFLOAT" || typeName == "DOUBLE" || typeName == "FLOATING" || typeName == "SHORT" || typeName == "INT" || typeName == "INT64")
                            {
                                line = string.Format(numberCell, FieldGet(fieldPos).Replace('.', ','));
                            }
                            else
                            {
                                line = string.Format(textCell, FieldGet(fieldPos));
                            }
                            // Only these type names are summed. SMALLINT, INTEGER, COUNTER and
                            // AUTOINCREMENT are missing from the lists, so they render as text
                            // cells and are never totalled, even when iSum is set.
                            if (typeName == "CURRENCY" || typeName == "DECIMAL" || typeName == "NUMERIC" || typeName == "SINGLE" || typeName == "REAL" || typeName == "FLOAT" || typeName == "LONGFLOAT" || typeName == "DOUBLE" || typeName == "FLOATING" || typeName == "SHORT" || typeName == "INT" || typeName == "INT64")
                            {
                                if (iSum != null && iSum[column])
                                {
                                    // The total accumulates from the cell's text through
                                    // clock.ParseDouble, before the comma replacement used for
                                    // display.
                                    sums[column] += clock.ParseDouble(FieldGet(fieldPos));
                                }
                            }
                            file.WriteText(line, 0, line.Length);
                        }
                        file.WriteText(rowEnd, 0, rowEnd.Length);
                        Skip();
                    }
                    // The totals row has one cell per column: empty unless iSum flags that column,
                    // otherwise the sum formatted by clock.FormatNumber with two decimals and a
                    // comma.
                    if (iSum != null)
                    {
                        file.WriteText(rowStart, 0, rowStart.Length);
                        for (column = 0; column < max_column; column++)
                        {
                            if (!iSum[column])
                            {
                                line = string.Format(textCell, "");
                            }
                            else
                            {
                                line = string.Format(numberCell, clock.FormatNumber(sums[column], 2).Replace('.', ','));
                            }
                            file.WriteText(line, 0, line.Length);
                        }
                        file.WriteText(rowEnd, 0, rowEnd.Length);
                    }
                    file.WriteText(tableEnd, 0, tableEnd.Length);
                    file.Close();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // The file can be partly written when an exception occurs, so it is closed here;
                // the null check covers a failure in the LogFile constructor.
                file?.Close();
                LastError = ex.Message;
                LogFile.AppendLogEntry(ex.Message + ResourceStrings.bet(120006646) + FileName);
            }
            return result;
        }
    }
}
