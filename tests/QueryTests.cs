using System;
using System.Data;
using xEngine.Connector.ServerSocket;
using Xunit;

namespace QueryServer.Tests
{
    [Collection("service")]
    public class QueryTests
    {
        private readonly ServiceFixture m_service;

        public QueryTests(ServiceFixture service_)
        {
            m_service = service_;
        }

        [Fact]
        public void DataTableQueryAnswersTheRowsMatchingItsParameters()
        {
            m_service.Query(kvQueryType.NONQUERY_QUERY, "DROP TABLE IF EXISTS t_items");
            m_service.Query(kvQueryType.NONQUERY_QUERY, "CREATE TABLE t_items (Id INT PRIMARY KEY, Kind VARCHAR(20), Qty INT)");
            m_service.Query(kvQueryType.NONQUERY_QUERY, "INSERT INTO t_items VALUES (1, 'bolt', 5), (2, 'bolt', 50), (3, 'nut', 70), (4, 'bolt', 90)");

            var dt = (DataTable)m_service.Query(kvQueryType.DATATABLE_QUERY,
                "SELECT Id, Kind FROM t_items WHERE Kind = @kind AND Qty > @qty ORDER BY Id", "@kind", "bolt", "@qty", "10");

            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(2, Convert.ToInt32(dt.Rows[0]["Id"]));
            Assert.Equal(4, Convert.ToInt32(dt.Rows[1]["Id"]));
            Assert.Equal("bolt", dt.Rows[1]["Kind"]);
        }
    }
}
