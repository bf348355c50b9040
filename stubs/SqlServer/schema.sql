-- The tables and columns of the SCADA database that the service's built-in query reads
CREATE TABLE IF NOT EXISTS OnlineAlarms (alarmid INTEGER, DateOn TEXT, dateack TEXT, dateoff TEXT, ackuserid INTEGER);
CREATE TABLE IF NOT EXISTS Alarms (alarmid INTEGER PRIMARY KEY, Priority INTEGER, AlarmTag TEXT, alarmgroupid INTEGER, alarmtypeid INTEGER, alarmlinkurl TEXT);
CREATE TABLE IF NOT EXISTS Alarmgroups (alarmgroupid INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS SymbolicTexts (id INTEGER PRIMARY KEY, TextName TEXT);
CREATE TABLE IF NOT EXISTS Users (id INTEGER PRIMARY KEY, name TEXT);
