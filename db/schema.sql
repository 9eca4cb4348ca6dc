-- MariaDB in its MSSQL mode stands in here for the service's SQL Server database.
drop database if exists dpm;
drop database if exists dbo;
create database dpm;
create database dbo;
use dpm;
create table Patient (ID int auto_increment primary key, Pat varchar(1000), mutiert_am datetime, Aktiv bool not null default 1);
create table PatChargeLog (ID int auto_increment primary key, PatID int, Charge varchar(50), erstellt_am datetime, mutiert_am datetime, mutierer int, Aktiv bool);
create view Service_View_Pat as select * from Patient where Aktiv = 1;
create table Mandant (ApiKey varchar(100) primary key, Praefix varchar(50));
create function dbo.encrypt(k varchar(1000), t varchar(1000)) returns varchar(1000) deterministic return to_base64(aes_encrypt(t, k));
create user if not exists dpm@localhost identified by 'dpm';
grant all on dpm.* to dpm@localhost;
grant execute on dbo.* to dpm@localhost;
