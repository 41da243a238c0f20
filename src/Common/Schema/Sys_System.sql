-- Each agency database: its settings as description/text pairs, such as sClinicalFolder, the
-- folder that TorreLor watches for export files.
CREATE TABLE Sys_System (
    Description nvarchar(50) NOT NULL PRIMARY KEY,
    Text nvarchar(255) NULL
);
