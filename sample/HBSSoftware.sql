-- Sample software database: two agencies, each with its ODBC DSN and database.
INSERT INTO Sys_Company VALUES (1, 'North Home Health', 'HBS_North', 'NorthHH');
INSERT INTO Sys_Company VALUES (2, 'South Hospice', 'HBS_South', 'SouthHospice');
