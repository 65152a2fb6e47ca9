/*
 * Runs SQL text against one SQL Server database whose connection string is read once into a shared
 * static field. Each helper opens its own connection, runs one command or adapter fill, and closes
 * the connection in a finally block, so callers pass only SQL text. Most helpers rethrow failures
 * as a plain Exception carrying only the message. GetDataReader differs: its connection stays open
 * until the caller closes the returned reader.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Collections;
namespace ClassLibraryIxrovel
{
    /// <summary>
    /// Summary description for DB
    /// </summary>
    public class DB_Ixrovel
    {
        
        /// <summary>
        /// Used by every method that opens a connection; it is set by the static constructor and is
        /// null if the app setting is absent.
        /// </summary>
        private static string sConnStr;

        static DB_Ixrovel()                //静态构造函数，初始化静态成员
        {
            sConnStr = ConfigurationSettings.AppSettings["ConnectionString_Ixrovel"];
        }

        /// <summary>
        /// Returns true once ExecuteNonQuery completes; a failure throws instead of returning
        /// false, so callers must catch Exception rather than SqlException.
        /// </summary>
        public static bool ExecuteSQl(string sSql)
        {
            //定义数据库联接 
            SqlConnection conn = new SqlConnection(sConnStr);
            SqlCommand cmd = new SqlCommand();

            try
            {
                conn.Open();
                cmd.Connection = conn;
                cmd.CommandText = sSql;
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqlException err)
            {
                throw new Exception(err.Message);
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
            }
        }

        /// <summary>
        /// ExecuteNonQuery reports rows affected by INSERT, UPDATE and DELETE, and -1 for other
        /// statements such as SELECT.
        /// </summary>
        public static int GetCount(string sSql)
        {
            //定义数据库联接 
            SqlConnection conn = new SqlConnection(sConnStr);
            SqlCommand cmd = new SqlCommand(sSql, conn);
            try
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
            catch (SqlException err)
            {

                throw err;
            }
            finally
            {
                cmd.Dispose();
                conn.Close();                
            }
        }
       
        /// <summary>
        /// Fills a fresh DataSet and returns the table by the same trimmed name, so " Orders " both
        /// fills and finds "Orders".
        /// </summary>
        public static DataTable GetDataTable(string sSql, string sTableName)
        {
            SqlConnection conn = new SqlConnection(sConnStr);
            DataSet ds = new DataSet();
            SqlDataAdapter ad = new SqlDataAdapter(sSql, conn);
            try
            {
                conn.Open();
                ad.Fill(ds, sTableName.Trim());
                return ds.Tables[sTableName.Trim()];
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                ad.Dispose();
                conn.Close();
            }
        }
        /// <summary>
        /// Loads rows into the caller's DataSet, so several queries can build one DataSet; an
        /// existing table with that name receives the rows instead of a new table being created.
        /// </summary>
        public static void AddTableToDataSet(string sSql, DataSet ds, string tableName)
        {
            SqlConnection  conn = new SqlConnection(sConnStr);
            SqlDataAdapter ad = new SqlDataAdapter(sSql, conn);
            try
            {
                conn.Open();
                ad.Fill(ds, tableName);
            }
            catch (SqlException err)
            {
                throw new Exception(err.Message);
            }
            finally
            {
                ad.Dispose();
                conn.Close();
            }
        }
        
        /// <summary>
        /// Without a table name, Fill names the result tables Table, Table1 and so on.
        /// </summary>
        public static DataSet GetDataSet(string sSql)
        {
            SqlConnection conn = new SqlConnection(sConnStr);
            DataSet ds = new DataSet();
            SqlDataAdapter ad = new SqlDataAdapter(sSql, conn);
            try
            {
                conn.Open();
                ad.Fill(ds);
            }
            catch (SqlException err)
            {
                throw new Exception(err.Message);
            }
            finally
            {
                ad.Dispose();
                conn.Close();
            }
            return ds;
        }
                        
        public static DataSet GetDataSet(string sSql, string sTableName)
        {
            SqlConnection conn = new SqlConnection(sConnStr);
            DataSet ds = new DataSet();
            SqlDataAdapter ad = new SqlDataAdapter(sSql,conn);
            try
            {
                conn.Open();
                ad.Fill(ds, sTableName);
            }
            catch (SqlException err)
            {
                throw new Exception(err.Message);
            }
            finally
            {
                ad.Dispose();
                conn.Close();
            }
            return ds;
        }
        /// <summary>
        /// Returns one page of rows: iPageNum is 1-based and iPageCount is the page size.
        /// </summary>
        public static DataSet GetDataSet(string sSql, string sTableName, int iPageNum, int iPageCount)
        {
            SqlConnection conn = new SqlConnection(sConnStr);
                        
            // Converts to a zero-based index and clamps it; for example, page 3 of size 20 skips
            // 40 rows and loads 20, page 0 or below becomes the first page, and a size below 1
            // becomes 10.
            iPageNum -= 1;
            if (iPageNum < 0)
                iPageNum = 0;
            if (iPageCount < 1)
                iPageCount = 10;

            DataSet ds = new DataSet();
            SqlDataAdapter ad = new SqlDataAdapter(sSql, conn);
            try
            {
                conn.Open();
                ad.Fill(ds, iPageNum * iPageCount, iPageCount, sTableName);
            }
            catch (SqlException err)
            {
                throw new Exception(err.Message);
            }
            finally
            {
                ad.Dispose();
                conn.Close();
            }
            return ds;
        }
        
        /// <summary>
        /// CommandBehavior.CloseConnection ties the open connection to the returned reader, so the
        /// caller must close the reader to release the connection.
        /// </summary>
        public static SqlDataReader GetDataReader(string sSql)
        {         
            SqlConnection conn = new SqlConnection(sConnStr);
            SqlCommand cmd = new SqlCommand(sSql,conn);
            try 
            {
                conn.Open(); 
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch(Exception err)
            {
                throw new Exception(err.Message);
            }
            finally 
            {
            }
        }
        /// <summary>
        /// Clears every SqlClient pool in the process, not only the pool for sConnStr.
        /// </summary>
        public static void Colse_Conn()
        {
            SqlConnection.ClearAllPools();
        }
        /// <summary>
        /// Returns the first column of the first row as text, or "" when the query yields no rows
        /// and ExecuteScalar returns null.
        /// </summary>
        public static String FetFirstCol(string sSql)
        {
            SqlConnection conn = new SqlConnection(sConnStr);
            SqlCommand cmd = new SqlCommand(sSql, conn);
            
            try
            {
                conn.Open();
                object obj; 
                obj= cmd.ExecuteScalar();
                if(obj==null)
                {
                    return "";
                }else
                return obj.ToString();
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            finally
            {
                conn.Dispose();
                conn.Close();
            }
        }

        /// <summary>
        /// Runs each entry's ToString() in list order under one transaction; the result is the
        /// affected-row count of the last statement, or 0 for an empty list.
        /// </summary>
        public static int ExecuteTransaction(ArrayList sSql)
        {
            SqlConnection conn = new SqlConnection(sConnStr);
            SqlTransaction tran ;
            SqlCommand cmd = new SqlCommand();
            conn.Open();
            tran = conn.BeginTransaction();
            // The command must be enlisted in the transaction, because SqlClient refuses to run
            // commands on a connection with a pending transaction otherwise.
            cmd.Transaction = tran;
            int r = 0;

            cmd.Connection = conn;
            try
            {
                for (int i = 0; i < sSql.Count; i++)
                {
                    cmd.CommandText = sSql[i].ToString();
                    r = cmd.ExecuteNonQuery();
                }
                tran.Commit();
            }
            catch (Exception err)
            {
                // Any failing statement undoes every earlier one before the exception is rethrown.
                tran.Rollback();
                throw err;
            }
            finally
            {
                conn.Dispose();
                conn.Close();
            }
            return r;
        }
        /// <summary>
        /// sSql is a stored procedure name; its RETURN value is read through the ReturnValue
        /// parameter, so RETURN 5 yields "5".
        /// </summary>
        public static string ExecuteProcedure(string sSql)
        {
            SqlConnection conn = new SqlConnection(sConnStr);
            SqlCommand cmd = new SqlCommand(sSql, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
            try
            {
                
                conn.Open();
                cmd.ExecuteNonQuery();
                object o= cmd.Parameters["@RETURN_VALUE"].Value;
                if (o == null)
                {
                    return "";
                }
                return o.ToString();  
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
