-- The software database (CurrentConfig\DefaultDatabase): one row per agency. HBSDataBase.findAgencies
-- reads DataSource (column 2), the agency's ODBC DSN, and DataName (column 3), its database name.
CREATE TABLE Sys_Company (
    CompanyID int NOT NULL PRIMARY KEY,
    CompanyName nvarchar(100) NOT NULL,
    DataSource nvarchar(50) NOT NULL,
    DataName nvarchar(128) NOT NULL
);
