/*
 * Runs SQL Server stored procedures and raw SQL through one shared instance, returning row counts,
 * scalars, an output value, DataSets or DataTables. Each execute or read method builds a command
 * with a GetDataCommand overload, attaches the calling thread's connection and, if there is one,
 * its transaction, then executes. Outside a transaction each call opens a connection and closes it
 * when done. After StartTransaction the connection stays open across calls of that thread until
 * CommitTransaction or RollbackTransaction closes it. Failures are handled differently by method:
 * some rethrow, ExecuteNonQuery returns -1, and the GetDataSet and GetDataTable overloads return
 * null.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Collections;


namespace SELVEREN.Data
{
    /// <summary>
    /// One instance serves every caller; its connection and transaction are kept per thread, so a
    /// transaction started here captures every later call of the same thread until commit or rollback.
    /// </summary>
    public sealed class DataProvider
    {
        #region Singleton
        /// <summary>
        /// Marked volatile so a thread that skips the lock never sees a reference to a partly
        /// constructed instance.
        /// </summary>
        private static volatile DataProvider instance;
        private static object syncRoot = new Object();
        public static DataProvider Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each building one.
                // If the constructor throws, instance stays null and the next call tries again.
                if (instance == null)
                    lock (syncRoot)
                        if (instance == null)
                            instance = new DataProvider();

                return instance;
            }

        }

        #endregion
        #region Private Members
        /// <summary>
        /// Connection String To be Used
        /// </summary> 
        private string _connectionString = string.Empty;
        // Define the data objects
        [ThreadStatic]
        private static SqlConnection _dbConnection;
        /// <summary>
        /// Per-thread transaction. While it is non-null, the execute and read methods neither open
        /// nor close the connection, because they rely on StartTransaction having opened it.
        /// </summary>
        [ThreadStatic]
        private static SqlTransaction _dbTransaction;
        #endregion Private Members
        #region Public Members
        /// <summary>
        /// Se connection String to be used
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            // This field is not per-thread, so a new value affects every thread. It is read only
            // when a thread creates a new SqlConnection, and connections that already exist keep
            // their old string.
            set
            {
                _connectionString = value;
            }
        }

        #endregion Public Members

        #region Constructor

        /// <summary>
        /// Default Constructor for Helper Class
        /// </summary>
        DataProvider()
        {
            // The indexer returns null when there is no entry named Js_Connection, so construction
            // throws NullReferenceException and Instance fails.
            _connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["Js_Connection"].ConnectionString;
        }

        #endregion Constructors
        #region Public Methods

        #region Transaction Function
        /// <summary>
        /// Opens this thread's connection and begins a ReadCommitted transaction that every later
        /// call of the thread joins. Calling it again before commit or rollback makes Open throw on
        /// the already open connection. The catch then closes that connection, which also ends the
        /// earlier transaction, so each start needs exactly one commit or rollback.
        /// </summary>
        public void StartTransaction()
        {
            try
            {
                // OpenConnection passes its errors on and leaves the connection null.
                OpenConnection();
                if (_dbConnection != null)
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted, "dbTransaction");

            }
            catch
            {
                // Any failure leaves no transaction and is passed on to the caller.
                _dbTransaction = null;
                // Without this, the connection would stay open and the next call's OpenConnection
                // would throw on it.
                this.CloseConnection();
                throw;
            }
        }



        /// <summary>
        /// A commit that throws is still passed on, but the finally block clears the transaction
        /// and closes the connection either way. The thread then returns to one connection per
        /// call. With no transaction open, this only closes any connection.
        /// </summary>
        public void CommitTransaction()
        {
            try
            {
                if (_dbTransaction != null)
                    _dbTransaction.Commit();


            }
            catch
            {
                throw;
            }
            finally
            {
                _dbTransaction = null;
                CloseConnection();
            }
        }

        /// <summary>
        /// Uses the same clean-up as CommitTransaction: the transaction field is cleared and the
        /// connection closed even if Rollback throws. With no transaction open, this only closes
        /// any connection.
        /// </summary>
        public void RollbackTransaction()
        {
            try
            {
                if (_dbTransaction != null)
                    _dbTransaction.Rollback();
            }
            catch
            {
                throw;
            }
            finally
            {
                _dbTransaction = null;
                this.CloseConnection();
            }
        }


        #endregion

        /// <summary>
        /// Runs raw SQL text, returns nothing and rethrows any error after its clean-up.
        /// </summary>
        public void ExecuteQuery(string commandText)
        {
            SqlCommand insertCommand = null;
            try
            {
                insertCommand = GetDataCommand(commandText);
                if (insertCommand != null)
                {
                    if (_dbTransaction == null)
                        this.OpenConnection();
                    insertCommand.Connection = _dbConnection;
                    if (_dbTransaction != null)
                        insertCommand.Transaction = _dbTransaction;
                    insertCommand.ExecuteNonQuery();
                }


            }
            catch
            {
                throw;
            }
            finally
            {
                if (insertCommand != null)
                {
                    // The test reads the command's own Transaction rather than the field. Inside a
                    // transaction it is set, so the connection is left open for the next call;
                    // outside one the connection is closed, disposed and the field cleared.
                    if (insertCommand.Transaction == null)
                    {
                        if (insertCommand.Connection != null)
                            if (insertCommand.Connection.State == ConnectionState.Open)
                            {
                                insertCommand.Connection.Close();
                                insertCommand.Connection.Dispose();
                                _dbConnection = null;
                            }
                    }
                    insertCommand.Dispose();

                }

            }

        }
        
        public Object ExecuteQuery(string commandText, Hashtable Parameters)
        {

            Object rowsAffected = null;
            SqlCommand insertCommand = null;
            try
            {
                insertCommand = GetDataCommand(commandText, Parameters);
                if (insertCommand != null)
                {

                    if (_dbTransaction == null)
                        this.OpenConnection();

                    insertCommand.Connection = _dbConnection;
                    if (_dbTransaction != null)
                        insertCommand.Transaction = _dbTransaction;
                    rowsAffected = insertCommand.ExecuteNonQuery();

                    if (insertCommand.Parameters != null && insertCommand.Parameters.Contains("@Output"))
                    {
                        rowsAffected = insertCommand.Parameters["@Output"].Value;
                    }
                }


            }
            catch
            {
                throw;
            }
            finally
            {
                if (insertCommand != null)
                {
                    if (insertCommand.Transaction == null)
                    {
                        if (insertCommand.Connection != null)
                            if (insertCommand.Connection.State == ConnectionState.Open)
                            {
                                insertCommand.Connection.Close();
                                insertCommand.Connection.Dispose();
                                _dbConnection = null;
                            }
                    }
                    insertCommand.Dispose();

                }

            }

            return rowsAffected;
        }



        /// <summary>
        /// Follows the same result rules as ExecuteQuery(string, Hashtable), but every exception
        /// becomes -1 instead of being thrown. A -1 can therefore mean a failure or a procedure run
        /// under SET NOCOUNT ON. It returns null when no command was built or the connection is not
        /// open.
        /// </summary>
        public Object ExecuteNonQuery(string commandText, Hashtable parameters)
        {
            Object results = null;
            try
            {

                SqlCommand insertCommand = GetDataCommand(commandText, parameters);
                if (insertCommand != null)
                {

                    if (_dbTransaction == null)
                        OpenConnection();
                    insertCommand.Connection = _dbConnection;
                    if (_dbTransaction != null)
                        insertCommand.Transaction = _dbTransaction;

                    if (insertCommand.Connection != null)
                        if (insertCommand.Connection.State == ConnectionState.Open)
                        {
                            results = insertCommand.ExecuteNonQuery();
                            if (insertCommand.Parameters != null && insertCommand.Parameters.Contains("@Output"))
                            {
                                results = insertCommand.Parameters["@Output"].Value;
                            }
                            insertCommand.Dispose();
                        }


                }


            }
            catch
            {
                // Nothing here rolls back an open transaction; the caller decides from the -1
                // whether to call RollbackTransaction.
                results = -1;
            }

            finally
            {
                // Outside a transaction the connection is closed even after a failure; inside one
                // it stays open for the caller's next call or commit.
                if (_dbTransaction == null)
                {
                    CloseConnection();
                }
            }
            return results;
        }

        /// <summary>
        /// Raw-SQL counterpart that returns the affected row count as an int. It returns -1 on
        /// failure and also when no command was built or the connection was not open.
        /// </summary>
        public int ExecuteNonQuery(string commandText)
        {
            int results = -1;
            try
            {

                SqlCommand insertCommand = GetDataCommand(commandText);
                if (insertCommand != null)
                {

                    if (_dbTransaction == null)
                        OpenConnection();
                    insertCommand.Connection = _dbConnection;
                    if (_dbTransaction != null)
                        insertCommand.Transaction = _dbTransaction;

                    if (insertCommand.Connection != null)
                        if (insertCommand.Connection.State == ConnectionState.Open)
                            results = insertCommand.ExecuteNonQuery();
                    insertCommand.Dispose();

                }


            }
            catch
            {
                results = -1;
            }

            finally
            {
                if (_dbTransaction == null)
                {
                    CloseConnection();
                }
            }
            return results;
        }

        /// <summary>
        /// Runs a stored procedure and converts the first column of its first row to int. Errors
        /// are rethrown after the connection is closed outside a transaction.
        /// </summary>
        public int ExecuteScaler(string commandText, Hashtable parameters)
        {
            object results = string.Empty;
            try
            {

                SqlCommand insertCommand = GetDataCommand(commandText, parameters);
                if (insertCommand != null)
                {

                    if (_dbTransaction == null)
                        OpenConnection();
                    insertCommand.Connection = _dbConnection;
                    if (_dbTransaction != null)
                        insertCommand.Transaction = _dbTransaction;

                    if (insertCommand.Connection != null)
                        if (insertCommand.Connection.State == ConnectionState.Open)
                        {
                            results = insertCommand.ExecuteScalar();
                            // When the procedure takes "@Output", a positive integer in its output
                            // value replaces the scalar result.
                            if (insertCommand.Parameters.Contains("@Output"))
                            {
                                int i = 0;
                                // Example: an output of "42" replaces the scalar with 42. An
                                // output of "0", or DBNull, whose ToString is "", leaves i at 0,
                                // and the scalar is kept.
                                int.TryParse(insertCommand.Parameters["@Output"].Value.ToString(), out i);
                                if (i > 0)
                                    results = i;
                            }
                            insertCommand.Dispose();
                        }


                }


            }
            catch
            {
                throw;
            }

            finally
            {
                if (_dbTransaction == null)
                {
                    CloseConnection();
                }
            }
            // A query that returns no rows gives a null scalar, which Convert.ToInt32 turns into
            // 0.
            return Convert.ToInt32(results);
        }

        /// <summary>
        /// Returns the raw scalar of SQL text: null when there are no rows, DBNull.Value for a NULL
        /// first cell, and "" when no command was built or the connection was not open. Errors are
        /// rethrown after the connection is closed outside a transaction.
        /// </summary>
        public object ExecuteScalarQuery(string commandText)
        {

            System.Object results = "";
            SqlCommand insertCommand = null;
            try
            {
                insertCommand = GetDataCommand(commandText);
                if (insertCommand != null)
                {

                    if (_dbTransaction == null)
                        OpenConnection();
                    insertCommand.Connection = _dbConnection;
                    if (_dbTransaction != null)
                        insertCommand.Transaction = _dbTransaction;
                    if (insertCommand.Connection != null)
                        if (insertCommand.Connection.State == ConnectionState.Open)
                            results = insertCommand.ExecuteScalar();
                    insertCommand.Dispose();

                }


            }
            catch
            {
                throw;
            }

            finally
            {
                if (_dbTransaction == null)
                {
                    CloseConnection();
                }
            }

            return results;
        }

        /// <summary>
        /// Fills one DataTable per result set of the stored procedure. Any exception, including a
        /// failed open, makes the method return null. A missing command or a connection that is not
        /// open returns an empty DataSet instead, so callers test for null before reading tables.
        /// </summary>
        public DataSet GetDataSet(string commandText, Hashtable parameters)
        {
           
            DataSet results = new DataSet();
            try
            {

                SqlCommand selectCommand = GetDataCommand(commandText, parameters);
                if (selectCommand != null)
                {
                    // Within a transaction, reads run on its connection and leave it open.
                    if (_dbTransaction == null)
                        OpenConnection();
                    selectCommand.Connection = _dbConnection;
                    // This is set even when the field is null, which the command treats as no
                    // transaction.
                    selectCommand.Transaction = _dbTransaction;
                    if (selectCommand.Connection != null)
                        if (selectCommand.Connection.State == ConnectionState.Open)

                            using (SqlDataAdapter adapter = new SqlDataAdapter(selectCommand))
                            {
                                adapter.Fill(results);
                            }
                    selectCommand.Dispose();

                }


            }
            catch
            {
                results = null;
            }

            finally
            {
                if (_dbTransaction == null)
                    CloseConnection();
            }


            return results;
        }

        /// <summary>
        /// Raw-SQL overload with the same null-on-exception and empty-when-not-run results.
        /// </summary>
        public DataSet GetDataSet(string commandText)
        {

            DataSet results = new DataSet();
            try
            {

                SqlCommand selectCommand = GetDataCommand(commandText);
                if (selectCommand != null)
                {
                    if (_dbTransaction == null)
                        OpenConnection();
                    selectCommand.Connection = _dbConnection;
                    selectCommand.Transaction = _dbTransaction;
                    if (selectCommand.Connection != null)
                        if (selectCommand.Connection.State == ConnectionState.Open)

                            using (SqlDataAdapter adapter = new SqlDataAdapter(selectCommand))
                            {
                                adapter.Fill(results);
                            }
                    selectCommand.Dispose();

                }


            }
            catch
            {
                results = null;
            }

            finally
            {
                if (_dbTransaction == null)
                    CloseConnection();
            }


            return results;
        }

        /// <summary>
        /// When the procedure returns several result sets, Fill(DataTable) loads only the first. An
        /// exception makes the method return null, as in GetDataSet.
        /// </summary>
        public DataTable GetDataTable(string commandText, Hashtable parameters)
        {
            DataTable results = new DataTable();
            try
            {

                SqlCommand selectCommand = GetDataCommand(commandText, parameters);
                if (selectCommand != null)
                {
                    if (_dbTransaction == null)
                        OpenConnection();
                    selectCommand.Connection = _dbConnection;
                    selectCommand.Transaction = _dbTransaction;
                    if (selectCommand.Connection != null)
                        if (selectCommand.Connection.State == ConnectionState.Open)

                            using (SqlDataAdapter adapter = new SqlDataAdapter(selectCommand))
                            {
                                adapter.Fill(results);
                            }
                    selectCommand.Dispose();

                }


            }
            catch
            {
                results = null;
            }

            finally
            {
                if (_dbTransaction == null)
                    CloseConnection();
            }


            return results;
        }

        public DataTable GetDataTable(string commandText)
        {
            DataTable results = new DataTable();
            try
            {

                SqlCommand selectCommand = GetDataCommand(commandText);
                // This overload alone allows 60 seconds; every other command here keeps
                // SqlCommand's default of 30 seconds.
                selectCommand.CommandTimeout = 60;

                if (selectCommand != null)
                {
                    if (_dbTransaction == null)
                        OpenConnection();
                    selectCommand.Connection = _dbConnection;
                    selectCommand.Transaction = _dbTransaction;
                    if (selectCommand.Connection != null)
                        if (selectCommand.Connection.State == ConnectionState.Open)

                            using (SqlDataAdapter adapter = new SqlDataAdapter(selectCommand))
                            {
                                adapter.Fill(results);
                            }
                    selectCommand.Dispose();

                }


            }
            catch
            {
                results = null;
            }

            finally
            {
                if (_dbTransaction == null)
                    CloseConnection();
            }


            return results;
        }



        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// This method is used to open the connection
        /// </summary>
        private void OpenConnection()
        {
            try
            {
                // An existing connection object is reused rather than replaced. A new one takes
                // whatever ConnectionString holds at that moment.
                if (_dbConnection == null)
                    _dbConnection = new SqlConnection(ConnectionString);
                // Open throws InvalidOperationException on a connection that is already open,
                // which is why callers open only when no transaction holds it.
                _dbConnection.Open();
            }
            catch
            {
                // The connection is left null and the cause passed on to the caller.
                _dbConnection = null;
                throw;
            }
        }

        /// <summary>
        /// This method is used to close the connection
        /// </summary>
        private void CloseConnection()
        {
            try
            {
                // Close without Dispose hands a pooled connection back to the pool. The field is
                // cleared whether or not Close throws, so the next OpenConnection creates a fresh
                // SqlConnection, and a Close error is swallowed.
                if (_dbConnection != null)
                    if (_dbConnection.State == ConnectionState.Open)
                        _dbConnection.Close();

                _dbConnection = null;
            }
            catch
            {
                _dbConnection = null;
            }


        }
        /// <summary>
        /// Builds a stored-procedure command whose parameter names are the Hashtable keys exactly
        /// as given, so keys carry their own "@" prefix. Any error, such as a key that is not a
        /// string, yields null, which callers treat as nothing to run. The connection is set later
        /// by the caller.
        /// </summary>
        private SqlCommand GetDataCommand(string commandText, Hashtable parameters)
        {
            SqlCommand selectCommand = null;
            try
            {
                selectCommand = new SqlCommand();
                selectCommand.CommandText = commandText;
                selectCommand.CommandType = CommandType.StoredProcedure;
                //Loop for parameter creation 

                if (parameters != null && parameters.Count > 0)
                {

                    foreach (string param in parameters.Keys)
                    {
                        var p = new SqlParameter(param, parameters[param]);
                        // The comparison is exact and case-sensitive, so "@output" is added as an
                        // ordinary input. The matching key becomes an nvarchar(max) output through
                        // Size -1, and the passed value is only its initial value.
                        if (param == "@Output")
                        {
                            p.Direction = ParameterDirection.Output;
                            p.SqlDbType = SqlDbType.NVarChar;
                            p.Size = -1;
                        }
                        selectCommand.Parameters.Add(p);
                    }
                }


            }
            catch
            {
                selectCommand = null;
            }
            return selectCommand;
        }

        /// <summary>
        /// Builds a command for raw SQL text with no parameters, so any values have to be written
        /// into the text itself.
        /// </summary>
        private SqlCommand GetDataCommand(string commandText)
        {
            SqlCommand selectCommand = null;
            try
            {
                selectCommand = new SqlCommand();
                selectCommand.CommandText = commandText;
                selectCommand.CommandType = CommandType.Text;

            }
            catch
            {
                selectCommand = null;
            }
            return selectCommand;
        }

        #endregion Private Methods
    }
}
