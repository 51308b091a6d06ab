create table customtable (ctid int primary key, ctname nvarchar(100), ctdbname nvarchar(100), ctimportfolder nvarchar(260),
    ctissystemtable bit, ctdeletebeforeimport bit, ctprimaryfield1 int, ctprimaryfield2 int);
create table fieldinfo (fiid int primary key, finame nvarchar(100), fiimportalias nvarchar(100), fiusage int);
