/*
 * Copies one user's roles and org clients from the identity store into the UserRoles and
 * UserOrgClients tables of plib_namecheck. For each table the user's rows are deleted and one row
 * per current value is inserted, so repeated calls leave no duplicates. The statements run one at
 * a time without a transaction. When one fails, the ones before it stay applied, and the error is
 * logged and rethrown.
 */
namespace AlertViewerApi.Utilities
{
    using AlertViewerApi.Authorization;
    using AlertViewerApi.Models;
    using AlertViewerApi.Models.DataContext;
    using GlobalLoggerNs;
    using Microsoft.AspNet.Identity;
    using Microsoft.AspNet.Identity.EntityFramework;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.Odbc;

    // Writes a user's roles and org clients to the plib_namecheck database (DbFetch connection),
    // so that it holds what the user store holds.
    public class PlibRolesAdapter
    {
        public void updateRolesAndOrgClient(User user)
        {
            // Roles and org clients are read before the try, so a failure here propagates without
            // the log lines below.
            ApplicationUserManager userManager = new ApplicationUserManager(new UserStore<User>(new AuthContext()));
            IList<string> roles = userManager.GetRoles(user.Id);
            string[] orgClients = new OrgClientAdapter().getOrgClientsById(user.Id);

            try
            {
                using (DbConnection conn = ConnectionOpener.openConnectionSync("DbFetch"))
                {
                    execute(conn, "DELETE FROM UserRoles WHERE UserId = {0}", user.Id);
                    foreach (string role in roles)
                    {
                        execute(conn, "INSERT INTO UserRoles(UserId, UserName, RoleName) values({0}, {1}, {2})", user.Id, user.UserName, role);
                    }
                    execute(conn, "DELETE FROM UserOrgClients WHERE UserId = {0}", user.Id);
                    foreach (string orgClient in orgClients)
                    {
                        execute(conn, "INSERT INTO UserOrgClients(UserId, UserName, ClientName) values({0}, {1}, {2})", user.Id, user.UserName, orgClient);
                    }
                }
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to write roles and orgClients to plib_namecheck for user: " + user.Id, GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
                throw;
            }
        }

        // {i} in the statement marks the i-th value, sent as a parameter
        private void execute(DbConnection conn, string statement, params string[] values)
        {
            // ODBC binds "?" markers by position, while other providers bind the names @p0, @p1
            // and so on. For ODBC each {i} must therefore appear only once in a statement:
            // values({0}, {1}) becomes values(?, ?), or values(@p0, @p1) otherwise.
            bool is_odbc = conn is OdbcConnection;
            DbCommand command = conn.CreateCommand();
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter param = command.CreateParameter();
                param.ParameterName = "@p" + i;
                param.Value = values[i];
                command.Parameters.Add(param);
                statement = statement.Replace("{" + i + "}", is_odbc ? "?" : "@p" + i);
            }
            // The use prefix runs the statement in plib_namecheck, whatever database the DbFetch
            // connection opens on.
            command.CommandText = "use plib_namecheck\n\n" + statement;
            command.ExecuteNonQuery();
        }
    }
}
