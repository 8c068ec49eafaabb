-- Stand-in for the SQL Server database, served by stubs/SqlClient.cs through SQLite:
-- only the tables and the procedure (as a view) that the pages read.
create table parameters (name varchar(100) primary key, value varchar(500));
create view parameter_value_qry as select value, name from parameters;
create table newsroom_files (id integer primary key, newsroom_content_id integer, name varchar(255), data blob, content_type varchar(100));
