-- User subtypes (SubtypesAdapter) and org clients (OrgClientAdapter) beside the AuthContext tables
CREATE TABLE IF NOT EXISTS UserSubtypes (
    UserId nvarchar(128) NOT NULL,
    SubtypeId nvarchar(128) NOT NULL
);
CREATE TABLE IF NOT EXISTS UserOrgClients (
    UserId nvarchar(128) NOT NULL,
    OrgClientId nvarchar(128) NOT NULL
);
