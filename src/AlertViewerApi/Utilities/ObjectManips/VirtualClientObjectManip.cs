/*
 * Creates and deletes rows in a name-check table through raw SQL batches run by the inherited
 * executeQuery. The constructor fixes the id prefix from the virtual-client-prefix app setting.
 * create builds one transaction that takes an application lock and derives the next prefixed id.
 * It then either copies an existing row under that id or inserts a new row from the posted fields,
 * records the caller as the forced username, and writes the returned id back into the posted
 * object. deleteItems removes rows by id in one transaction.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Web;
using System.Web.Configuration;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class VirtualClientObjectManip : AbstractObjectManip
    {
        /// <summary>
        /// The prefix that starts every generated BUSINESSCASEID.
        /// </summary>
        string prefix;
        public VirtualClientObjectManip(JToken cfg)
            : base(cfg)
        {
            try
            {
                // A missing key makes AppSettings return null and ToString throw, so the catch
                // supplies the fixed default prefix.
                prefix = WebConfigurationManager.AppSettings["virtual-client-prefix"].ToString();
            }
            catch (Exception)
            {
                prefix = "SNA_";
            }
        }

        public override void create(UserReturnModel user, JToken newObject) {
            // The caller's own username becomes the forced username; a null username is written as
            // SQL null rather than passed to nullStringEscape.
            string forceUsername = user.username;

            // The exclusive application lock is held until the surrounding transaction commits,
            // which serialises concurrent creates so two callers cannot read the same max id. Ids
            // keep a fixed seven-digit suffix, so the string max is also the numeric max. Example:
            // with prefix P and max P0000041, the suffix 41 plus 10000000 plus 1 gives 10000042,
            // whose right seven digits make P0000042; with no match the first id is P0000001.
            var query = @"
                EXEC sp_getapplock @Resource = 'CreateVirtualClient', @LockMode = 'Exclusive'

                declare @id varchar(100)
                SELECT @id = max([BUSINESSCASEID])
                       FROM [staging_namecheck].[dbo].[NAMECHECK]
                       where [BUSINESSCASEID] like '{0}%'

                if (@id is null)
                BEGIN
                    set @id = '{0}0000001'
                END ELSE
                BEGIN
                    set @id = '{0}' + RIGHT(10000000 + cast(substring(@id, len('{0}') + 1, 7) as bigint) + 1, 7)
                END

                IF {16} is not null and {16} != '' and EXISTS (SELECT * FROM [staging_namecheck].[dbo].[NAMECHECK] WHERE [BUSINESSCASEID] = {16})
                BEGIN
                        SELECT
                            TOP(1) *
                        INTO
                            #requestNamecheckTempTable
                        FROM
                            [staging_namecheck].[dbo].[NAMECHECK]
                        WHERE
                            BUSINESSCASEID = {16}

                        UPDATE
                            #requestNamecheckTempTable
                        SET
                            [BUSINESSCASEID] = @id,
                            [F_RECORD_TYPE]= {17},
                            [CREATION_DATE] = GETDATE()

                        INSERT INTO [staging_namecheck].[dbo].[NAMECHECK]
                        SELECT * FROM #requestNamecheckTempTable

                        DROP TABLE #requestNamecheckTempTable
                END
                ELSE
                BEGIN
                      INSERT INTO [staging_namecheck].[dbo].[NAMECHECK]
                           ([BUSINESSCASEID]
                           ,[FIRSTNAME]
                           ,[LASTNAME]
                           ,[DOB]
                           ,[Nationality]
                           ,[CHECK_THRESHOLD]
                           ,[TYPE_FLAG]
                           ,[WORKING_STATE]
                           ,[CREATION_DATE]
                           ,[Country]
                           ,[Address]
                           ,[PartnerID]
                           ,[USERNAME]
                           ,[MANDANT]
                           ,[ADDITIONAL_NAME1]
                           ,[ADDITIONAL_NAME2]
                           ,[F_RECORD_TYPE]
                           ,[F_CUSTOMER_ID]
                           ,[F_CUSTOMER_NR]
                           ,[F_BANK_ID])
                           VALUES
                           (@id
                           , {1}
                           , {2}
                           , {3}
                           , {4}
                           , {5}
                           , {6}
                           , {7}
                           , GETDATE()
                           , {8}
                           , {9}
                           , {10}
                           , {11}
                           , {12}
                           , {13}
                           , {14}
                           , {17}
                           , {18}
                           , {19}
                           , {20})
                END

                UPDATE [staging_namecheck].[dbo].[check_state]
                SET InState = 1
                WHERE InState = 0

                INSERT INTO [dbo].[online_alerts_forced_username]
                           ([businesscaseid]
                           ,[username])
                     VALUES
                           (@id
                           ,{15})

                select @id
                ";

            // Arguments map by position, so their order must match the placeholders. {0} is the
            // prefix, {15} the forced username, {16} an optional businessCaseId and {17} the
            // record type. When {16} names an existing row, that row is copied under the new id
            // with only record type and creation date changed; otherwise a row is built from the
            // posted fields. {7} is 1 whenever isFromMediaSearch is present at all, whatever its
            // value.
            string sql = string.Format(query,
                prefix,
                nullStringEscape(newObject.SelectToken("firstName")),
                nullStringEscape(newObject.SelectToken("lastName")),
                nullStringEscape(newObject.SelectToken("birthDate")),
                nullStringEscape(newObject.SelectToken("nationality")),
                2,
                nullStringEscape("man"),
                (newObject.SelectToken("isFromMediaSearch") != null) ? 1 : 0,
                nullStringEscape(newObject.SelectToken("countryCode")),
                nullStringEscape(newObject.SelectToken("address")),
                nullStringEscape(newObject.SelectToken("partnerId")),
                nullStringEscape(user.username),
                nullStringEscape(newObject.SelectToken("orgClient")),
                nullStringEscape(newObject.SelectToken("addName1")),
                nullStringEscape(newObject.SelectToken("addName2")),
                forceUsername == null ? "null" : nullStringEscape(forceUsername),
                nullStringEscape(newObject.SelectToken("businessCaseId")),
                nullStringEscape(newObject.SelectToken("fRecordType")),
                nullStringEscape(newObject.SelectToken("customerId")),
                nullStringEscape(newObject.SelectToken("customerNr")),
                nullStringEscape(newObject.SelectToken("userBankId")));
            // The batch also flips every check_state row with InState 0 to 1. Its final select @id
            // yields a one-row result whose first cell becomes the object's id.
            var table = executeQuery("BEGIN TRANSACTION\n" + sql + "\nCOMMIT TRANSACTION");
            newObject["id"] = table.Rows[0][0].ToString();
        }

        /// <summary>
        /// Each id has its single quotes doubled, and a null id becomes an empty string. All
        /// deletes run in one transaction, and an empty array sends only BEGIN and COMMIT.
        /// </summary>
        public override void deleteItems(UserReturnModel user, string[] ids) {
            string[] queries = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++) {
                queries[i] = 
                    string.Format(@"DELETE FROM [staging_namecheck].[dbo].[NAMECHECK]
                      where id = '{0}';", (ids[i] ?? "").Replace("'", "''"));
            }
            executeQuery("BEGIN TRANSACTION\n" + string.Join("\n", queries) + "\nCOMMIT TRANSACTION");
        }
    }
}
