/*
 * Turns a JSON change set for one client risk profile into a T-SQL batch and runs it. updateItem
 * maps each present input key to a column of avapi_client_risk_profile and stamps server time for
 * the INFO_DATE keys. Depending on USER_RISK_FLAG, it also appends a guarded dynamic update of
 * txm_client_risk_view_neutral keyed on the previous object's bank and customer numbers, which is
 * why needPrevObject is true. The batch runs in one transaction, and a GENERATE_ALERT key then
 * triggers a second, separate batch calling InsertPEPRiskOnlineAlert.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class ClientRiskObjectUpdater: AbstractObjectUpdater
    {
        public ClientRiskObjectUpdater(JToken cfg) : base(cfg) { }

        public override bool needPrevObject { get { return true; } }
        public override bool needReload { get { return true; } }

        public override JToken updateItem(UserReturnModel user, string id, JToken changes, JToken prevObject)
        {
            var query = "";
            // Each tuple pairs an input JSON path (Item1) with the target column (Item2); for
            // example, the change {"RISK": 3} yields the assignment [Risk] = followed by
            // nullStringEscape of that token.
            var fields = new List<Tuple<string, string>>
            {
                Tuple.Create("USERBK_NR", "UserBank_id"),
                Tuple.Create("KD_LNR", "Customer_id"),
                Tuple.Create("EDIT_KD_NR", "Customer_nr"),
                Tuple.Create("CF_KD_PEP_CD", "CF_KD_PEP_CD"),
                Tuple.Create("CF_SANCTIONS_CD", "CF_SANCTIONS_CD"),
                Tuple.Create("CF_CRIME_CD", "CF_CRIME_CD"),
                Tuple.Create("CF_INTERNAL_CD", "CF_INTERNAL_CD"),
                Tuple.Create("CF_KD_PEP_KAT", "CF_KD_PEP_KAT"),
                Tuple.Create("KYC_DESCR", "KYC_DESCR"),
                Tuple.Create("RISK", "Risk"),
                Tuple.Create("RISK_DESCR", "Risk_Descr"),
                Tuple.Create("KD_BEZ_CACHED", "CustomerFullName"),
                Tuple.Create("GEBURT_DAT_CACHED", "CustomerDateOfBirth"),
                Tuple.Create("LAND_LNR_NAT_BEZ_CACHED", "CustomerCitizenship1_Name"),
                Tuple.Create("LAND_BEZ_CACHED", "AddressCountry_Name"),
                Tuple.Create("KDKAT_BEZ_CACHED", "CustomerCategory_cd"),
                Tuple.Create("KD_PEP_CD_CACHED", "CustomerPepStatus_cd"),
                Tuple.Create("KD_RSTAT_BEZ_CACHED", "CustomerLegalForm_cd"),
                Tuple.Create("VORNAME_CACHED", "CustomerFirstName"),
                Tuple.Create("NAME_1_CACHED", "CustomerLastName"),
                Tuple.Create("KD_STAT_CD_CACHED", "CustomerStatus_cd"),
                Tuple.Create("USER_RISK_FLAG", "USER_RISK_FLAG"),
                Tuple.Create("CF_REL_APPV", "CF_REL_APPV"),
                Tuple.Create("RISK_CLASS", "Risk_Class"),
                Tuple.Create("PARTNER_CODE_CACHED", "PartnerCode"),
                Tuple.Create("COMMENT_PEP", "COMMENT_PEP"),
                Tuple.Create("COMMENT_RISK", "COMMENT_RISK"),
                Tuple.Create("USER_PEP", "USER_PEP"),
                Tuple.Create("USER_RISK", "USER_RISK"),
                Tuple.Create("RISK_PREVIOUS", "RiskPrevious"),
                Tuple.Create("RISK_PREVIOUS_DESCR", "RiskPrevious_Descr"),
                Tuple.Create("RISK_PREVIOUS_CLASS", "RiskPrevious_Class"),
                Tuple.Create("RiskSpillover_CACHED", "RiskSpillover"),
                Tuple.Create("RiskSpillover_DESCR_CACHED", "RiskSpillover_Descr"),
                Tuple.Create("RiskSpillover_CLASS_CACHED", "RiskSpillover_Class"),
                Tuple.Create("RiskSpilloverPrevious", "RiskSpilloverPrevious"),
                Tuple.Create("RiskSpilloverPrevious_Descr", "RiskSpilloverPrevious_Descr"),
                Tuple.Create("RiskSpilloverPrevious_Class", "RiskSpilloverPrevious_Class")
            };
            var set = new List<string>();
            foreach (var field in fields)
            {
                var input_field = field.Item1;
                var output_field = field.Item2;
                // SelectToken returns C# null only when the key is absent; a key present with a
                // JSON null is still a token, so it still produces an assignment. Keys not listed
                // above are ignored.
                if (changes.SelectToken(input_field) != null)
                    set.Add($@"[{output_field}] = {nullStringEscape(changes.SelectToken(input_field))}");
            }
            // Only the presence of INFO_DATE and INFO_DATE_PEP matters; their values are discarded
            // and the database server's current time is written instead.
            if (changes.SelectToken("INFO_DATE") != null)
                set.Add("[INFO_DATE] = GETDATE()");
            if (changes.SelectToken("INFO_DATE_PEP") != null)
                set.Add("[INFO_DATE_PEP] = GETDATE()");

            // With no assignments, no UPDATE is emitted, since an empty SET list would not be
            // valid SQL; the query can then stay empty.
            if (set.Count > 0)
            {
                query += $@"
                    UPDATE [staging_namecheck].[dbo].[avapi_client_risk_profile]
                    SET {string.Join(", ", set)}
                    WHERE id = {nullStringEscape(id)}";
            }

            // A flag of 0 clears the manual risk override in the view; ToObject<int> throws if the
            // flag cannot be converted to an integer.
            if (changes.SelectToken("USER_RISK_FLAG") != null && changes.SelectToken("USER_RISK_FLAG").ToObject<int>() == 0)
            {
                // The statement runs only when TXM_CLIENT_RISK_TABLE exists as a user table. It is
                // built as a string literal for EXEC, so every value spliced into it has its
                // single quotes doubled to stay inside that literal.
                query += $@"
                IF NOT OBJECT_ID('TXM_CLIENT_RISK_TABLE', 'U') IS NULL
                BEGIN
                  DECLARE @sql2 varchar(max)
                  SET @sql2 = 'UPDATE [staging_namecheck].[dbo].[txm_client_risk_view_neutral]
                    SET [RiskManual_update_date] = NULL,
                        [RiskManual] = NULL,
                        [IsUpdated] = 1
                    WHERE [UserBank_id] = {nullStringEscape(prevObject.SelectToken("USERBK_NR")).Replace("'", "''")} and [Customer_id] = {nullStringEscape(prevObject.SelectToken("KD_LNR")).Replace("'", "''")}'
                  EXEC(@sql2)
                END
                ";
            }
            else if (changes.SelectToken("RISK") != null && changes.SelectToken("USER_RISK_FLAG") != null && changes.SelectToken("USER_RISK_FLAG").ToObject<int>() == 1)
            {
                // Reached only when the flag is 1 and RISK is present: the view's RiskManual takes
                // the same RISK value written to the profile, with its update time set to now. A
                // flag of 1 without RISK, or any other flag value, adds nothing.
                query += $@"
                IF NOT OBJECT_ID('TXM_CLIENT_RISK_TABLE', 'U') IS NULL
                BEGIN
                  DECLARE @sql2 varchar(max)
                  SET @sql2 = 'UPDATE [staging_namecheck].[dbo].[txm_client_risk_view_neutral]
                    SET [RiskManual_update_date] = GETDATE(),
                        [RiskManual] = {nullStringEscape(changes.SelectToken("RISK")).Replace("'", "''")},
                        [IsUpdated] = 1
                    WHERE [UserBank_id] = {nullStringEscape(prevObject.SelectToken("USERBK_NR")).Replace("'", "''")} and [Customer_id] = {nullStringEscape(prevObject.SelectToken("KD_LNR")).Replace("'", "''")}'
                  EXEC(@sql2)
                END
                ";
            }

            // The profile update and the view update commit or fail together in one transaction;
            // the call runs even when the query is empty, giving an empty transaction.
            executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");

            // Again only presence is tested. This batch runs after the first one has committed, so
            // a failure here leaves the profile changes in place.
            if (changes.SelectToken("GENERATE_ALERT") != null)
            {
                // The procedure receives the ALERT_* keys as parameters, with fixed values for
                // uuid, session_id, score and record type. The batch ends by selecting the
                // alert_id row whose businesscaseid the procedure returned through its OUTPUT
                // parameter.
                executeQuery("BEGIN TRANSACTION\n" + $@"
                   USE [staging_namecheck]

                DECLARE @return_value int,
                @businesscaseid varchar(50)

                EXEC @return_value = [dbo].[InsertPEPRiskOnlineAlert]
                @uuid = 'RiskProfile',
                @userbk_nr = {nullStringEscape(changes.SelectToken("ALERT_USERBK_NR"))},
                @edit_kd_nr = {nullStringEscape(changes.SelectToken("ALERT_EDIT_KD_NR"))},
                @kd_lnr = {nullStringEscape(changes.SelectToken("ALERT_KD_LNR"))},
                @session_id = 'RiskProfile',
                @rule = {nullStringEscape(changes.SelectToken("ALERT_RULE"))},
                @message = {nullStringEscape(changes.SelectToken("ALERT_MESSAGE"))},
                @score = 1,
                @firstname = {nullStringEscape(changes.SelectToken("ALERT_FIRSTNAME"))},
                @lastname = {nullStringEscape(changes.SelectToken("ALERT_LASTNAME"))},
                @additional_name1 = {nullStringEscape(changes.SelectToken("ALERT_ADDITIONAL_NAME1"))},
                @dob = {nullStringEscape(changes.SelectToken("ALERT_DOB"))},
                @nationality = {nullStringEscape(changes.SelectToken("ALERT_NATIONALITY"))},
                @country = {nullStringEscape(changes.SelectToken("ALERT_ADDR_COUNTRY"))},
                @partner_code = {nullStringEscape(changes.SelectToken("ALERT_PARTNER_CODE"))},
                @f_record_type = 'CR01',
                @businesscaseid = @businesscaseid OUTPUT


                SELECT foreign_id as alert_id
                from alert_id
                where businesscaseid = @businesscaseid
                " + "\nCOMMIT TRANSACTION");
            }
            // Returns the object as it stood before the changes; no rebuilt record comes out of
            // this method.
            return prevObject;
        }

        public override void updateItems(UserReturnModel user, JToken filter, JToken changes)
        {
            // Only single-item updates by id are handled here; a filter-based bulk update always
            // throws.
            throw new System.NotSupportedException();
        }
    }
}
