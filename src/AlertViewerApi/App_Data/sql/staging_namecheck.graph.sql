-- Graphs of the DB type graph (App_Data/dbfetch/graph.json), written by GraphObjectManip
CREATE TABLE IF NOT EXISTS graph (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    object_link nvarchar(400),
    name nvarchar(200),
    description nvarchar(1000),
    creation_date datetime,
    shared bit,
    username nvarchar(256),
    orgClient nvarchar(128),
    filter nvarchar(4000)
);
