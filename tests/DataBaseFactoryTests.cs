/*
 * Checks that DataBaseFactory turns a full class name into a DataBase object, that an unknown name
 * fails, and that the connection string follows the settings.
 */
using System;
using Xunit;

namespace TELLEVAN.DataBase.Tests
{
    public class DataBaseFactoryTests
    {
        [Fact]
        public void SettersBuildTheConnectionStringInAnyOrder()
        {
            DataBase db = DataBaseFactory.Instance().GetDbType("TELLEVAN.DataBase.SqlDb");
            Assert.IsType<SqlDb>(db);
            // The setters run in an order unlike the string's, yet the expected string keeps a
            // fixed order: Data Source, Initial Catalog, User ID, Password, Connect Timeout.
            db.Timeout = 30;
            db.Password = "pw";
            db.Catalog = "shop";
            db.UserName = "sa";
            db.Server = "127.0.0.1,1433";
            Assert.Equal("Persist Security Info=False;Integrated Security=False;Data Source=127.0.0.1,1433;Initial Catalog=shop;User ID=sa;Password=pw;Connect Timeout=30;", db.ConnectionString);
        }

        [Fact]
        public void AnUnknownClassNameThrows()
        {
            Assert.ThrowsAny<Exception>(() => DataBaseFactory.Instance().GetDbType("TELLEVAN.DataBase.NoSuchDb"));
        }

        [Fact]
        public void IsShowErrFollowsTheApplicationSetting()
        {
            // App.config sets IsShowDBErr to false; without it errors would be shown.
            Assert.False(DataBaseFactory.Instance().GetDbType("TELLEVAN.DataBase.SqlDb").IsShowErr);
        }
    }
}
