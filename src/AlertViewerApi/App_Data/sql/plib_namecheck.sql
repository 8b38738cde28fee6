-- Org clients by bank id (FSSOTokenUtility, ClientRiskObjectManip)
CREATE TABLE IF NOT EXISTS OrgClients (
    ClientName nvarchar(128) NOT NULL,
    F_BANK_ID nvarchar(50) NOT NULL
);
-- Roles and org clients of each user (PlibRolesAdapter)
CREATE TABLE IF NOT EXISTS UserRoles (
    UserId nvarchar(128) NOT NULL,
    UserName nvarchar(256) NOT NULL,
    RoleName nvarchar(256) NOT NULL
);
CREATE TABLE IF NOT EXISTS UserOrgClients (
    UserId nvarchar(128) NOT NULL,
    UserName nvarchar(256) NOT NULL,
    ClientName nvarchar(128) NOT NULL
);
