INSERT INTO Sys_System VALUES ('sClinicalFolder', '/srv/hbs/NorthHH/Clinical');
