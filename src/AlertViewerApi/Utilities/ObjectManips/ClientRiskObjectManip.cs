/*
 * Creates a client risk profile row from a JSON object, then can mirror the manual risk decision
 * into a staging table and raise a follow-up alert. For a non-superuser, the code first checks
 * that one of the user's org clients is linked to the object's bank id. The steps run as separate
 * batches in a fixed order. First comes the access count. Then the insert and the optional staging
 * update share one transaction. The alert procedure runs last, after the profile has been
 * committed. deleteItems removes profiles by id in one batch.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Models;
using AlertViewerApi.Utilities.DbAccessGrantors;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class ClientRiskObjectManip : AbstractObjectManip
    {
        public ClientRiskObjectManip(JToken cfg) : base(cfg)
        {
        }

        public override void create(UserReturnModel user, JToken newObject)
        {
            // Holds the SQL literal for the flag. It defaults to N'0' when the JSON carries none.
            string USER_RISK_FLAG;
            string query;
            DataTable result;

            // Superusers skip the access check. Everyone else needs at least one OrgClients row
            // whose ClientName is among their orgClients and whose F_BANK_ID equals USERBK_NR.
            if (!user.inRole("superuser"))
            {
                // Builds ClientName = 'A' OR ClientName = 'B' from the user's org clients,
                // escaping each name.
                string OrClientClause = string.Join(" OR ", user.orgClients.Select(x => "ClientName = '"+escape(x)+"'").ToArray());
                // An empty org client list becomes 1=0, which keeps the WHERE clause valid and
                // forces a count of 0. For clients A and B the result is (ClientName = 'A' OR
                // ClientName = 'B') AND F_BANK_ID = followed by the escaped USERBK_NR.
                OrClientClause = "(" + (OrClientClause == "" ? "1=0" : OrClientClause) + $") AND F_BANK_ID = {nullStringEscape(newObject.SelectToken("USERBK_NR"))}";
                string checkForAccessQuery = $"select count(*) cnt from [plib_namecheck].[dbo].[OrgClients] WHERE {OrClientClause}";

                // The count comes back in column cnt. A text compare against "0" means no matching
                // row, and the request is rejected before any write happens.
                if (executeQuery("BEGIN TRANSACTION\n" + checkForAccessQuery + "\nCOMMIT TRANSACTION").Rows[0]["cnt"].ToString() == "0")
                {
                    throw new DbAccessGrantorException("No access for this user to create Client Risk Profile");
                }
            }

            // The code treats a nullStringEscape result of "null" as the missing case. In that
            // case the flag is stored as N'0' rather than NULL.
            USER_RISK_FLAG = nullStringEscape(newObject.SelectToken("USER_RISK_FLAG"));
            if (USER_RISK_FLAG == "null")
            {
                USER_RISK_FLAG = "N'0'";
            }

            // The trailing column comments number the JSON source fields. INFO_DATE and
            // INFO_DATE_PEP never store the value sent in: a value rendered as null stays NULL,
            // and anything else becomes the server's current date. The OUTPUT table collects the
            // new id for the SELECT that ends this part of the batch.
            query = $@"
           DECLARE @OutputTbl TABLE (id bigint)

           INSERT INTO [dbo].[avapi_client_risk_profile]
                 ([UserBank_id] --0
                 ,[Customer_id] --1
                 ,[Customer_nr] --2
                 ,[CF_KD_PEP_CD] --3
                 ,[CF_SANCTIONS_CD] --4
                 ,[CF_CRIME_CD] --5
                 ,[CF_INTERNAL_CD] --6
                 ,[CF_KD_PEP_KAT] --7
                 ,[KYC_DESCR] --8
                 ,[Risk] --9
                 ,[Risk_Descr] --10
                 ,[INFO_DATE] --23
                 ,[INFO_DATE_PEP] --24
                 ,[CustomerFullName] --11
                 ,[CustomerDateOfBirth] --12
                 ,[CustomerCitizenship1_Name] --13
                 ,[AddressCountry_Name] --14
                 ,[CustomerCategory_cd] --15
                 ,[CustomerPepStatus_cd] --16
                 ,[CustomerLegalForm_cd] --17
                 ,[CustomerFirstName] --18
                 ,[CustomerLastName] --19
                 ,[CustomerStatus_cd] --20
                 ,[USER_RISK_FLAG] --21
                 ,[CF_REL_APPV] --22
                 ,[Risk_Class] --25
                 ,[PartnerCode] --26
                 ,[COMMENT_PEP] --27
                 ,[COMMENT_RISK] --28
                 ,[USER_PEP] --29
                 ,[USER_RISK] --30
                 ,[RiskPrevious] --31
                 ,[RiskPrevious_Descr] --32
                 ,[RiskPrevious_Class] --33
                 ,[RiskSpillover] --34
                 ,[RiskSpillover_Descr] --35
                 ,[RiskSpillover_Class] --36
                 ,[RiskSpilloverPrevious] --37
                 ,[RiskSpilloverPrevious_Descr] --38
                 ,[RiskSpilloverPrevious_Class]) --39
               OUTPUT INSERTED.id INTO @OutputTbl(id)
           VALUES
               ({nullStringEscape(newObject.SelectToken("USERBK_NR"))}
               ,{nullStringEscape(newObject.SelectToken("KD_LNR"))}
               ,{nullStringEscape(newObject.SelectToken("EDIT_KD_NR"))}
               ,{nullStringEscape(newObject.SelectToken("CF_KD_PEP_CD"))}
               ,{nullStringEscape(newObject.SelectToken("CF_SANCTIONS_CD"))}
               ,{nullStringEscape(newObject.SelectToken("CF_CRIME_CD"))}
               ,{nullStringEscape(newObject.SelectToken("CF_INTERNAL_CD"))}
               ,{nullStringEscape(newObject.SelectToken("CF_KD_PEP_KAT"))}
               ,{nullStringEscape(newObject.SelectToken("KYC_DESCR"))}
               ,{nullStringEscape(newObject.SelectToken("RISK"))}
               ,{nullStringEscape(newObject.SelectToken("RISK_DESCR"))}
               ,CASE WHEN {nullStringEscape(newObject.SelectToken("INFO_DATE"))} IS NULL THEN NULL ELSE GETDATE() END
               ,CASE WHEN {nullStringEscape(newObject.SelectToken("INFO_DATE_PEP"))} IS NULL THEN NULL ELSE GETDATE() END
               ,{nullStringEscape(newObject.SelectToken("KD_BEZ_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("GEBURT_DAT_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("LAND_LNR_NAT_BEZ_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("LAND_BEZ_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("KDKAT_BEZ_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("KD_PEP_CD_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("KD_RSTAT_BEZ_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("VORNAME_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("NAME_1_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("KD_STAT_CD_CACHED"))}
               ,{USER_RISK_FLAG}
               ,{nullStringEscape(newObject.SelectToken("CF_REL_APPV"))}
               ,{nullStringEscape(newObject.SelectToken("RISK_CLASS"))}
               ,{nullStringEscape(newObject.SelectToken("PARTNER_CODE_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("COMMENT_PEP"))}
               ,{nullStringEscape(newObject.SelectToken("COMMENT_RISK"))}
               ,{nullStringEscape(newObject.SelectToken("USER_PEP"))}
               ,{nullStringEscape(newObject.SelectToken("USER_RISK"))}
               ,{nullStringEscape(newObject.SelectToken("RISK_PREVIOUS"))}
               ,{nullStringEscape(newObject.SelectToken("RISK_PREVIOUS_DESCR"))}
               ,{nullStringEscape(newObject.SelectToken("RISK_PREVIOUS_CLASS"))}
               ,{nullStringEscape(newObject.SelectToken("RiskSpillover_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("RiskSpillover_DESCR_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("RiskSpillover_CLASS_CACHED"))}
               ,{nullStringEscape(newObject.SelectToken("RiskSpilloverPrevious"))}
               ,{nullStringEscape(newObject.SelectToken("RiskSpilloverPrevious_Descr"))}
               ,{nullStringEscape(newObject.SelectToken("RiskSpilloverPrevious_Class"))})
           SELECT id from @OutputTbl";

            // A flag of 0 clears the manual risk in the staging view table. A flag of 1 with a
            // RISK value sets it. Any other flag, or a flag of 1 without RISK, adds no update.
            // ToObject<int> throws if the flag cannot be converted to an int.
            if (newObject.SelectToken("USER_RISK_FLAG") != null && newObject.SelectToken("USER_RISK_FLAG").ToObject<int>() == 0)
            {
                // The update runs only when an object named TXM_CLIENT_RISK_TABLE exists as a user
                // table. It is built as a string and run with EXEC, so the embedded values have
                // their quotes doubled to stay inside the @sql2 literal.
                query += $@"
                IF NOT OBJECT_ID('TXM_CLIENT_RISK_TABLE', 'U') IS NULL
                BEGIN
                  DECLARE @sql2 varchar(max)
                  SET @sql2 = 'UPDATE [staging_namecheck].[dbo].[txm_client_risk_view_neutral]
                    SET [RiskManual_update_date] = NULL,
                        [RiskManual] = NULL,
                        [IsUpdated] = 1
                    WHERE [UserBank_id] = {nullStringEscape(newObject.SelectToken("USERBK_NR")).Replace("'", "''")} and [Customer_id] = {nullStringEscape(newObject.SelectToken("KD_LNR")).Replace("'", "''")}'
                  EXEC(@sql2)
                END
                ";
            }
            else if (newObject.SelectToken("RISK") != null && newObject.SelectToken("USER_RISK_FLAG") != null && newObject.SelectToken("USER_RISK_FLAG").ToObject<int>() == 1)
            {
                // Same guarded update as the flag 0 case, but it stores RISK as RiskManual and
                // stamps the current date.
                query += $@"
                IF NOT OBJECT_ID('TXM_CLIENT_RISK_TABLE', 'U') IS NULL
                BEGIN
                  DECLARE @sql2 varchar(max)
                  SET @sql2 = 'UPDATE [staging_namecheck].[dbo].[txm_client_risk_view_neutral]
                    SET [RiskManual_update_date] = GETDATE(),
                        [RiskManual] = {nullStringEscape(newObject.SelectToken("RISK")).Replace("'", "''")},
                        [IsUpdated] = 1
                    WHERE [UserBank_id] = {nullStringEscape(newObject.SelectToken("USERBK_NR")).Replace("'", "''")} and [Customer_id] = {nullStringEscape(newObject.SelectToken("KD_LNR")).Replace("'", "''")}'
                  EXEC(@sql2)
                END
                ";
            }

            // The insert and the optional update run in one transaction. The profile id is read
            // from column id of the first row, which the SELECT on @OutputTbl returns.
            result = executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");

            newObject["id"] = result.Rows[0]["id"].ToString();

            // Any GENERATE_ALERT token triggers the alert, whatever its value. The alert
            // parameters come from the ALERT_ prefixed fields, not the profile fields, and the
            // score is fixed at 1.
            if (newObject.SelectToken("GENERATE_ALERT") != null)
            {
                // The procedure hands back a business case id through an OUTPUT parameter, and the
                // trailing SELECT uses it to look up the alert id. This method does not read that
                // result.
                string alertQuery = $@"
           USE [staging_namecheck]

DECLARE @return_value int,
@businesscaseid varchar(50)

EXEC @return_value = [dbo].[InsertPEPRiskOnlineAlert]
@uuid = 'RiskProfile',
@userbk_nr = {nullStringEscape(newObject.SelectToken("ALERT_USERBK_NR"))},
@edit_kd_nr = {nullStringEscape(newObject.SelectToken("ALERT_EDIT_KD_NR"))},
@kd_lnr = {nullStringEscape(newObject.SelectToken("ALERT_KD_LNR"))},
@session_id = 'RiskProfile',
@rule = {nullStringEscape(newObject.SelectToken("ALERT_RULE"))},
@message = {nullStringEscape(newObject.SelectToken("ALERT_MESSAGE"))},
@score = 1,
@firstname = {nullStringEscape(newObject.SelectToken("ALERT_FIRSTNAME"))},
@lastname = {nullStringEscape(newObject.SelectToken("ALERT_LASTNAME"))},
@additional_name1 = {nullStringEscape(newObject.SelectToken("ALERT_ADDITIONAL_NAME1"))},
@dob = {nullStringEscape(newObject.SelectToken("ALERT_DOB"))},
@nationality = {nullStringEscape(newObject.SelectToken("ALERT_NATIONALITY"))},
@country = {nullStringEscape(newObject.SelectToken("ALERT_ADDR_COUNTRY"))},
@partner_code = {nullStringEscape(newObject.SelectToken("ALERT_PARTNER_CODE"))},
@f_record_type = 'CR01',
@businesscaseid = @businesscaseid OUTPUT


SELECT foreign_id as alert_id
from alert_id
where businesscaseid = @businesscaseid
";

                // This runs in its own transaction after the profile batch has committed. If it
                // throws, the profile row stays in place and the exception reaches the caller.
                executeQuery("BEGIN TRANSACTION\n" + alertQuery + "\nCOMMIT TRANSACTION");
            }
        }
        
        public override void deleteItems(UserReturnModel user, string[] ids)
        {
            // Builds one DELETE per id and runs them all in one transaction batch. An empty ids
            // array produces a batch containing only BEGIN and COMMIT.
            var queries = new string[ids.Length];

            for (int i = 0; i < ids.Length; i++)
            {
                queries[i] = $@"DELETE FROM [staging_namecheck].[dbo].[avapi_client_risk_profile]
                      where id = '{escape(ids[i])}';";
            }

            executeQuery("BEGIN TRANSACTION\n" + string.Join("\n", queries) + "\nCOMMIT TRANSACTION");
        }
    }
}
