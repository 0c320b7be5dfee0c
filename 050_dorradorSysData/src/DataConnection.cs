/*
 * Keeps one session's PostgreSQL access and its nested transaction. gbBeginTrans opens a
 * connection and transaction only at depth zero and counts every deeper call. gbCommitTrans
 * commits only when that count falls back to zero, and gbRollbackTrans rolls back and closes at
 * any depth. gRun runs each statement either on the transaction's connection, guarded by a
 * savepoint, or on a fresh connection that it closes afterwards. Failures are not thrown to the
 * caller: they are written to the client's error list and event log, and a caller-chosen error
 * value is returned.
 */
using System;
using System.Configuration;
using Npgsql;
using dorrador.Stubs.SqlServer;

namespace dorrador.Sys.Data
{
    /// <summary>Database access of a session: one PostgreSQL database serves all data sources;
    /// transactions nest (the outermost commit commits, a rollback ends them all).</summary>
    public class DataConnection : IDisposable
    {
        private readonly ClientInfo moClientInfo;
        private NpgsqlConnection moConn;
        private NpgsqlTransaction moTrans;
        /// <summary>
        /// Nesting depth of open transactions; while it is 0, moConn and moTrans are null, because
        /// mEnd resets all three together.
        /// </summary>
        private int mlLevel;

        public DataConnection(ClientInfo oClientInfo) { moClientInfo = oClientInfo; }

        /// <summary>Connection string "dorrador" of the config, else AppSettings "ConnectionString", else DORRADOR_DB.</summary>
        private static string msConnectionString
        {
            get
            {
                string s = ConfigurationManager.ConnectionStrings["dorrador"]?.ConnectionString;
                if (string.IsNullOrEmpty(s)) s = ConfigurationManager.AppSettings["ConnectionString"];
                if (string.IsNullOrEmpty(s)) s = Environment.GetEnvironmentVariable("DORRADOR_DB");
                // Each source is tried in turn and skipped when empty; if all three are empty, a
                // fixed local default connection string is used.
                return string.IsNullOrEmpty(s) ? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador" : s;
            }
        }

        private static NpgsqlConnection mOpen()
        {
            var oConn = new NpgsqlConnection(msConnectionString);
            oConn.Open();
            return oConn;
        }

        public bool gbBeginTrans(ClientInfo oClientInfo = null, PublicEnums.wfEnumDataSources nDataSource = default(PublicEnums.wfEnumDataSources))
        {
            // Only the outermost call opens anything; if opening fails, mEnd drops a half-opened
            // connection, the depth stays 0, and false is returned.
            if (mlLevel == 0)
            {
                try { moConn = mOpen(); moTrans = moConn.BeginTransaction(); }
                catch (Exception ex) { mEnd(); mError(ex, "BEGIN TRANSACTION"); return false; }
            }
            mlLevel++;
            return true;
        }

        /// <summary>False when no transaction is open (e.g. an inner call rolled it back) or the commit fails.</summary>
        public bool gbCommitTrans(ClientInfo oClientInfo = null, PublicEnums.wfEnumDataSources nDataSource = default(PublicEnums.wfEnumDataSources))
        {
            if (mlLevel == 0) return false;
            // Example: two begins give depth 2; the first commit drops it to 1 and returns true
            // without committing, and the second reaches 0, commits, and always closes the
            // connection in finally, even when the commit fails.
            if (--mlLevel > 0) return true;
            try { moTrans.Commit(); return true; }
            catch (Exception ex) { mError(ex, "COMMIT"); return false; }
            finally { mEnd(); }
        }

        public bool gbRollbackTrans(ClientInfo oClientInfo = null, PublicEnums.wfEnumDataSources nDataSource = default(PublicEnums.wfEnumDataSources))
        {
            // Rollback ends every level at once, so outer callers' later commits see depth 0 and
            // return false; it reports true even when the rollback itself failed, since that error
            // is only logged.
            if (mlLevel == 0) return true;
            try { moTrans.Rollback(); }
            catch (Exception ex) { mError(ex, "ROLLBACK"); }
            finally { mEnd(); }
            return true;
        }

        public bool gbInTrans(ClientInfo oClientInfo = null, PublicEnums.wfEnumDataSources nDataSource = default(PublicEnums.wfEnumDataSources)) => mlLevel > 0;
        public bool get_gbInTrans(ClientInfo oClientInfo = null, PublicEnums.wfEnumDataSources nDataSource = default(PublicEnums.wfEnumDataSources)) => mlLevel > 0;

        private void mEnd()
        {
            mlLevel = 0;
            moTrans?.Dispose(); moTrans = null;
            moConn?.Dispose(); moConn = null;
        }

        private void mError(Exception ex, string sSql)
        {
            moClientInfo.oErrors.bAdd(0, ex.Message, sSql, PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
            moClientInfo.LogSysEvent(ex.Message + " SQL: " + sSql);
        }

        /// <summary>Runs a T-SQL command (translated for PostgreSQL) in the open transaction, or on
        /// its own connection. A failing statement inside a transaction is undone alone (savepoint),
        /// as on SQL Server; the error goes to oErrors and vntError is returned.</summary>
        internal T gRun<T>(string sSql, QueryParams oParams, Func<NpgsqlCommand, T> fRun, T vntError, bool bNoTrans = false)
        {
            // bNoTrans sends the statement over its own connection, so it takes effect at once and
            // survives a later rollback of the open transaction.
            bool bTrans = moTrans != null && !bNoTrans;
            NpgsqlConnection oConn = null;
            try
            {
                oConn = bTrans ? moConn : mOpen();
                using (var oCmd = new NpgsqlCommand(TSqlTranslator.gsTranslate(sSql), oConn))
                {
                    // In PostgreSQL, one failed statement aborts the whole transaction; the
                    // savepoint set before each statement lets the catch undo just that statement
                    // and keep the transaction usable.
                    if (bTrans) { oCmd.Transaction = moTrans; moTrans.Save("wfstmt"); }
                    oParams?.gCopyTo(oCmd);
                    T o = fRun(oCmd);
                    if (bTrans) moTrans.Release("wfstmt");
                    return o;
                }
            }
            catch (Exception ex)
            {
                // A failing rollback to the savepoint is ignored so that the original error is
                // still recorded.
                if (bTrans) try { moTrans.Rollback("wfstmt"); } catch { }
                mError(ex, sSql);
                return vntError;
            }
            finally { if (!bTrans) oConn?.Dispose(); }
        }

        /// <summary>
        /// fNew lets a caller choose the recordset type built from the reader; the reader is closed
        /// before returning, and null comes back on any error.
        /// </summary>
        internal Recordset grsQuery(string sSql, QueryParams oParams, Func<System.Data.Common.DbDataReader, Recordset> fNew = null) =>
            gRun(sSql, oParams, c => { using (var r = c.ExecuteReader()) return (fNew != null ? fNew(r) : new Recordset(r)).gRestoreNameCase(sSql); }, null);

        /// <summary>
        /// Negative counts from ExecuteNonQuery are raised to 0, so 0 stands for both no rows
        /// affected and a failed statement.
        /// </summary>
        internal int glExecute(string sSql, QueryParams oParams, bool bNoTrans = false) =>
            gRun(sSql, oParams, c => Math.Max(c.ExecuteNonQuery(), 0), 0, bNoTrans);

        /// <summary>
        /// Disposing discards any uncommitted work, at any nesting depth.
        /// </summary>
        public void Dispose() => gbRollbackTrans();
    }
}
