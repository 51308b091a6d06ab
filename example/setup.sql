create table contact (contactid int primary key, contactfkid int, email nvarchar(100), name nvarchar(100), city nvarchar(100));
insert into customtable values (1, 'Contacts', 'contact', 'example', 0, 0, 1, null);
insert into fieldinfo values (1, 'email', 'E-mail', 1), (2, 'name', 'Name', 1), (3, 'city', 'City', 1);
