INSERT INTO Sys_System VALUES ('sClinicalFolder', '/srv/hbs/SouthHospice/Clinical');
