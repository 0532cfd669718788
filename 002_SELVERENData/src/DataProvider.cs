using System;
using System.Linq;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Collections;


namespace SELVEREN.Data
{
    /// <summary>
    /// One instance serves every caller and holds a single connection and transaction in fields, so
    /// calls from different threads share them; a transaction started here captures every later
    /// call until commit or rollback.
    /// </summary>
    public sealed class DataProvider
    {
        #region Singleton
        private static volatile DataProvider instance;
        private static object syncRoot = new Object();
        public static DataProvider Instance
        {
            get
            {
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
        private SqlConnection _dbConnection = null;
        private SqlTransaction _dbTransaction = null;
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
            // Throws at first use of Instance if the "Js_Connection" entry is absent from the
            // configuration file.
            _connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["Js_Connection"].ConnectionString;
        }

        #endregion Constructors
        #region Public Methods

        #region Transaction Function
        public void StartTransaction()
        {
            try
            {
                // OpenConnection swallows its own errors and leaves the connection null, so the
                // check below is what prevents beginning a transaction without one.
                OpenConnection();
                if (_dbConnection != null)
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted, "dbTransaction");

            }
            catch
            {
                // Any failure leaves no transaction, so following calls run on their own
                // connections without a transaction.
                _dbTransaction = null;
                this.CloseConnection();
            }
        }



        /// <summary>
        /// Safe to call without a started transaction; the connection is closed either way and the
        /// transaction reference cleared even if commit throws.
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
                    // A command tied to a transaction leaves the connection open so later calls in
                    // the same transaction can reuse it.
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

                    // When the procedure takes "@Output", its output value is returned instead of
                    // the affected row count.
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
                // Failures are swallowed and reported as -1, which cannot be told apart from a
                // statement that affected no rows reported as -1 by SQL Server.
                results = -1;
            }

            finally
            {
                // Inside a transaction the connection stays open for the next call; outside one it
                // is closed after each call.
                if (_dbTransaction == null)
                {
                    CloseConnection();
                }
            }
            return results;
        }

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

        public int ExecuteScaler(string commandText, Hashtable parameters)
        {
            // Starts as an empty string, so with no command or a closed connection the final
            // conversion meets a non-numeric string.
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
                            // This checks the caller's Hashtable under "@output" in lower case,
                            // not the command's "@Output" parameter, and reads the value the
                            // caller passed in; a positive integer there replaces the scalar
                            // result.
                            if (parameters.Contains("@output"))
                            {
                                int i = 0;
                                int.TryParse(parameters["@output"].ToString(), out i);
                                if (i > 0)
                                    results = i;
                            }
                            insertCommand.Dispose();
                        }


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
            // Convert.ToInt32 throws outside the try block, so a null or DBNull scalar gives 0 but
            // a non-numeric scalar raises an exception to the caller.
            return Convert.ToInt32(results);
        }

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

        public DataSet GetDataSet(string commandText, Hashtable parameters)
        {
           
            DataSet results = new DataSet();
            try
            {

                SqlCommand selectCommand = GetDataCommand(commandText, parameters);
                if (selectCommand != null)
                {
                    // Reads always open their own connection and never enlist in the current
                    // transaction; their CloseConnection also drops the shared connection a
                    // running transaction depends on.
                    OpenConnection();
                    selectCommand.Connection = _dbConnection;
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
                // A null result means the query failed; an empty DataSet means it ran and returned
                // nothing.
                results = null;
            }

            finally
            {
                CloseConnection();
            }


            return results;
        }

        public DataSet GetDataSet(string commandText)
        {

            DataSet results = new DataSet();
            try
            {

                SqlCommand selectCommand = GetDataCommand(commandText);
                if (selectCommand != null)
                {
                    OpenConnection();
                    selectCommand.Connection = _dbConnection;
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
                CloseConnection();
            }


            return results;
        }

        public DataTable GetDataTable(string commandText, Hashtable parameters)
        {
            DataTable results = new DataTable();
            try
            {

                SqlCommand selectCommand = GetDataCommand(commandText, parameters);
                if (selectCommand != null)
                {
                    OpenConnection();
                    selectCommand.Connection = _dbConnection;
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
                // Sets the timeout before the null check, so a null command would throw here and
                // be caught, returning null.
                selectCommand.CommandTimeout = 60;

                if (selectCommand != null)
                {
                    OpenConnection();
                    selectCommand.Connection = _dbConnection;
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
                if (_dbConnection == null)
                    _dbConnection = new SqlConnection(ConnectionString);
                // Called on every operation; within a transaction the connection is already open
                // and Open throws, which the catch turns into a null connection.
                _dbConnection.Open();
            }
            catch
            {
                // Callers detect a failed open only through the null connection or its closed
                // state.
                _dbConnection = null;
            }
        }

        /// <summary>
        /// This method is used to close the connection
        /// </summary>
        private void CloseConnection()
        {
            try
            {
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
        /// Overload with parameters always builds a stored procedure call; each Hashtable key
        /// becomes the parameter name as written, so keys must carry the "@" prefix the procedure
        /// expects.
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
                        // Only the exact key "@Output" becomes an output parameter, typed as
                        // nvarchar(max) by the size of -1; any other spelling is sent as an
                        // ordinary input value.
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
        /// Overload without parameters runs the text as raw SQL, so any values must already be
        /// inlined in the string.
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
