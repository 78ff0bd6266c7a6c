/*
 * Drives a running query server over TCP through a shared fixture whose Client connection, Query
 * helper and Server process every test here uses. Each test sends one kind of request and checks
 * the decoded answer or the response's error code. Tests that need known data drop or clear their
 * tables first, because rows left by earlier tests or runs stay in the database. atOnce sends two
 * streams of requests at once on two connections, so the checks also cover concurrent requests not
 * mixing their answers or losing work.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using xEngine.Connector.ServerSocket;
using Xunit;

namespace QueryServer.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel with each other, so they take turns on
    /// the shared Client connection and database.
    /// </summary>
    [Collection("service")]
    public class QueryTests
    {
        private readonly ServiceFixture m_service;

        public QueryTests(ServiceFixture service_)
        {
            m_service = service_;
        }

        /// <summary>Sends count_ requests of each at once, the second's on a connection of its own, and checks each answer.</summary>
        private void atOnce(Int32 count_, Func<xwmQueryServerRequest> first_, Func<xwmQueryServerRequest> second_, Action<xwmQueryServerRequest, Object> check_)
        {
            // A connection of its own for the second stream, closed by the using block only after
            // the worker thread has been joined.
            using (var other = new TcpClient("127.0.0.1", m_service.Server.Port))
            {
                // Each request is built fresh by the factory, sent and answered before the next,
                // so one connection never has two requests in flight; check_ then compares the
                // result with the request that produced it.
                Action<TcpClient, Func<xwmQueryServerRequest>> send = (client_, request_) =>
                {
                    for (Int32 i = 0; i < count_; i++)
                    {
                        Object result;
                        xwmQueryServerRequest req = request_();
                        Assert.Equal(kvErrorCode.NOERROR, ServerProcess.Send(client_, req, out result).ErrorCode);
                        check_(req, result);
                    }
                };
                // A failed assertion on the worker thread would not be reported as a test failure,
                // so its exception is kept here and fails Assert.Null after the join.
                Exception failed = null;
                var thread = new Thread(() => { try { send(other, second_); } catch (Exception ex) { failed = ex; } });
                thread.Start();
                // The first stream runs on the calling thread over the fixture's connection while
                // the worker runs the second.
                send(m_service.Client, first_);
                thread.Join();
                Assert.Null(failed);
            }
        }

        [Fact]
        public void DataTableQueryAnswersTheRowsMatchingItsParameters()
        {
            m_service.Query(kvQueryType.NONQUERY_QUERY, "DROP TABLE IF EXISTS t_items");
            m_service.Query(kvQueryType.NONQUERY_QUERY, "CREATE TABLE t_items (Id INT PRIMARY KEY, Kind VARCHAR(20), Qty INT)");
            // Each filter removes one row: Id 1 fails Qty > 10 and Id 3 fails Kind = 'bolt',
            // leaving Ids 2 and 4.
            m_service.Query(kvQueryType.NONQUERY_QUERY, "INSERT INTO t_items VALUES (1, 'bolt', 5), (2, 'bolt', 50), (3, 'nut', 70), (4, 'bolt', 90)");

            // Parameters follow the SQL as name, value pairs of strings; compared as text, '5' >
            // '10' would also pass Id 1, so the count of 2 checks that the comparison is numeric.
            var dt = (DataTable)m_service.Query(kvQueryType.DATATABLE_QUERY,
                "SELECT Id, Kind FROM t_items WHERE Kind = @kind AND Qty > @qty ORDER BY Id", "@kind", "bolt", "@qty", "10");

            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(2, Convert.ToInt32(dt.Rows[0]["Id"]));
            Assert.Equal(4, Convert.ToInt32(dt.Rows[1]["Id"]));
            Assert.Equal("bolt", dt.Rows[1]["Kind"]);
        }

        [Fact]
        public void InsertAnswersTheNewIdAndStoresNullsAndTheBlob()
        {
            m_service.Query(kvQueryType.NONQUERY_QUERY, "DROP TABLE IF EXISTS t_insert");
            m_service.Query(kvQueryType.NONQUERY_QUERY, "CREATE TABLE t_insert (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(20), Data BLOB)");

            // The test expects "@name_null" set to "true" to store NULL despite "@name" having a
            // value, and the empty "Data_Blob" entry to bind @DataBlob to the request's
            // BinaryBlob.
            xwmQueryServerRequest req = ServerProcess.Request(kvQueryType.INSERT_QUERY,
                "INSERT INTO t_insert (Name, Data) VALUES (@name, @DataBlob)", "@name", "ignored", "@name_null", "true", "Data_Blob", "");
            // The bytes 0 and 255 show the blob is stored as binary, not as text.
            req.BinaryBlob = new Byte[] { 1, 2, 0, 255 };
            // The table was just created, so the first AUTO_INCREMENT id answered is 1 and the
            // next is 2.
            Assert.Equal(1, (Int32)m_service.Query(req));
            Assert.Equal(2, (Int32)m_service.Query(kvQueryType.INSERT_QUERY, "INSERT INTO t_insert (Name) VALUES (@name)", "@name", "kept"));

            var dt = (DataTable)m_service.Query(kvQueryType.DATATABLE_QUERY, "SELECT Name, Data FROM t_insert ORDER BY Id");
            Assert.Equal(DBNull.Value, dt.Rows[0]["Name"]);
            Assert.Equal(new Byte[] { 1, 2, 0, 255 }, (Byte[])dt.Rows[0]["Data"]);
            Assert.Equal("kept", dt.Rows[1]["Name"]);
        }

        [Fact]
        public void NonQueryAndScalarQueriesAnswerAsSqlProxyComputes()
        {
            m_service.Query(kvQueryType.NONQUERY_QUERY, "DROP TABLE IF EXISTS t_scalar");
            Assert.Equal(String.Empty, m_service.Query(kvQueryType.NONQUERY_QUERY, "CREATE TABLE t_scalar (Id INT, Name VARCHAR(20))"));
            m_service.Query(kvQueryType.NONQUERY_QUERY, "INSERT INTO t_scalar VALUES (@id, @name), (8, 'eight')", "@id", "7", "@name", "seven");

            // Two rows exist, 7 and 8; a scalar with no row answers -1 when integer and an empty
            // string when text.
            Assert.Equal(2, m_service.Query(kvQueryType.SCALARINT_QUERY, "SELECT COUNT(*) FROM t_scalar"));
            Assert.Equal(-1, m_service.Query(kvQueryType.SCALARINT_QUERY, "SELECT Id FROM t_scalar WHERE Id = 99"));
            Assert.Equal("seven", m_service.Query(kvQueryType.SCALARSTRING_QUERY, "SELECT Name FROM t_scalar WHERE Id = @id", "@id", "7"));
            Assert.Equal(String.Empty, m_service.Query(kvQueryType.SCALARSTRING_QUERY, "SELECT Name FROM t_scalar WHERE Id = 99"));

            // One request factory per database name; SELECT DATABASE() answers the database the
            // request ran on.
            Func<String, Func<xwmQueryServerRequest>> onDb = db_ => () =>
            {
                xwmQueryServerRequest req = ServerProcess.Request(kvQueryType.SCALARSTRING_QUERY, "SELECT DATABASE()");
                req.DbName = db_;
                return req;
            };
            // 1000 requests on each of two databases at once; an answer equal to another request's
            // DbName would show a request run on the wrong database or answered on the wrong
            // connection.
            atOnce(1000, onDb("xlab"), onDb("information_schema"), (req_, result_) => Assert.Equal(req_.DbName, result_));
        }

        [Fact]
        public void SqlErrorAnswersQueryServerExceptionWithTheMessage()
        {
            Object result;
            xwmQueryServerResponse resp = ServerProcess.Send(m_service.Client,
                ServerProcess.Request(kvQueryType.DATATABLE_QUERY, "SELECT * FROM t_no_such_table"), out result);
            Assert.Equal(kvErrorCode.QUERY_SERVER_EXCEPTION, resp.ErrorCode);
            // The result carries the database server's error text, which quotes the table with its
            // database prefix, hence the partial match.
            Assert.Contains("t_no_such_table' doesn't exist", (String)result);
        }

        /// <summary>
        /// LockRecNo and LockRecId name the record, except on a release, where the test passes the
        /// lock index as recNo_; only the lock columns of the answered table are checked.
        /// </summary>
        private DataTable lockQuery(kvQueryType type_, Int32 recNo_, Int32 recId_)
        {
            xwmQueryServerRequest req = ServerProcess.Request(type_, "UPDATE t_any SET x = @id", "@id", "5");
            req.LockRecNo = recNo_;
            req.LockRecId = recId_;
            req.LockType = 1;
            return (DataTable)m_service.Query(req);
        }

        [Fact]
        public void LockAnswersTheHolderUntilTheRecordIsReleased()
        {
            // Clears any lock on record 7 left by an earlier run, so the first lock below finds
            // the record free.
            m_service.Query(kvQueryType.NONQUERY_QUERY, "DELETE FROM RecordLocks WHERE RecNo = 7");

            DataTable first = lockQuery(kvQueryType.LOCK_QUERY, 7, 42);
            Int32 lockIdx = (Int32)first.Rows[0]["LockIdx"];
            Assert.True(lockIdx > 0);
            Assert.Equal(0, first.Rows[0]["LockedBy"]);

            // A second lock on the same record is refused: LockIdx 0, and LockedBy holds the
            // holder's index, e.g. 17 when the first lock got 17.
            DataTable second = lockQuery(kvQueryType.LOCK_QUERY, 7, 42);
            Assert.Equal(0, second.Rows[0]["LockIdx"]);
            Assert.Equal(lockIdx, second.Rows[0]["LockedBy"]);

            // The release answers 1 in its first column; afterwards the record locks again with an
            // index above the released one.
            DataTable released = lockQuery(kvQueryType.RELEASELOCK_QUERY, lockIdx, 0);
            Assert.Equal(1, Convert.ToInt32(released.Rows[0][0]));
            Assert.True((Int32)lockQuery(kvQueryType.LOCK_QUERY, 7, 42).Rows[0]["LockIdx"] > lockIdx);
        }

        [Fact]
        public void PushedAttachmentIsPulledBackByItsName()
        {
            // A fresh name per run, so a file from an earlier run cannot satisfy the pull.
            String name = "att-" + Guid.NewGuid().ToString("N") + ".bin";
            String baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "lfs", "atts");
            // The push names the full path under a hashed subfolder while the pull names only the
            // file, so the pull must find that subfolder from the name alone.
            String path = Path.Combine(UniformFileNameHash.StablePathFrom(baseDir, Path.GetFileNameWithoutExtension(name)), name);
            var content = new Byte[] { 9, 8, 7, 0, 6 };

            xwmQueryServerRequest push = ServerProcess.Request(kvQueryType.PUSHATTACHMENT_QUERY, path);
            push.BinaryBlob = content;
            m_service.Query(push);

            Assert.Equal(content, (Byte[])m_service.Query(kvQueryType.PULLATTACHMENT_QUERY, name));

            String outside = Path.Combine(Path.GetTempPath(), name);
            // The same push aimed at the temp folder, outside the attachment folder, must be
            // refused and must not create the file.
            push.QueryString = outside;
            Object result;
            Assert.Equal(kvErrorCode.QUERY_SERVER_EXCEPTION, ServerProcess.Send(m_service.Client, push, out result).ErrorCode);
            Assert.False(File.Exists(outside));

            xwmQueryServerResponse missing = ServerProcess.Send(m_service.Client,
                ServerProcess.Request(kvQueryType.PULLATTACHMENT_QUERY, "no-such-" + name), out result);
            Assert.Equal(kvErrorCode.FILE_NOT_FOUND, missing.ErrorCode);
        }

        [Fact]
        public void ExecuteScriptRunsEveryStatementOfTheScript()
        {
            // Four statements in one request; only if all run does SUM(Id) come to 1 + 2 = 3.
            m_service.Query(kvQueryType.EXECUTE_SCRIPT,
                "DROP TABLE IF EXISTS t_script;\nCREATE TABLE t_script (Id INT);\nINSERT INTO t_script VALUES (1);\nINSERT INTO t_script VALUES (2);\n");
            Assert.Equal(3, m_service.Query(kvQueryType.SCALARINT_QUERY, "SELECT SUM(Id) FROM t_script"));

            atOnce(30, () => ServerProcess.Request(kvQueryType.EXECUTE_SCRIPT, "INSERT INTO t_script VALUES (10);"),
                () => ServerProcess.Request(kvQueryType.EXECUTE_SCRIPT, "INSERT INTO t_script VALUES (1000);"), (req_, result_) => { });
            // 3 + 30 × 10 + 30 × 1000 = 30303, so any overlapping script lost or run twice changes
            // the sum.
            Assert.Equal(30303, m_service.Query(kvQueryType.SCALARINT_QUERY, "SELECT SUM(Id) FROM t_script"));
        }

        [Fact]
        public void UnmappedMessageIsLoggedAndTheConnectionGoesOnServing()
        {
            // One whole frame: type 99 and body length 2 as little-endian Int32s, then the two
            // body bytes.
            Byte[] unmapped = { 99, 0, 0, 0, 2, 0, 0, 0, 1, 2 };
            m_service.Client.GetStream().Write(unmapped, 0, unmapped.Length);
            Thread.Sleep(500);

            // A correct answer shows the ten bytes were consumed exactly, since leftovers would be
            // read as this request's header.
            Assert.Equal("up", m_service.Query(kvQueryType.SCALARSTRING_QUERY, "SELECT 'up'"));
            Assert.Contains("'99' is not mapped", m_service.Server.Output);
        }
    }
}
