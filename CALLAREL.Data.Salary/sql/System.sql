-- Mandates registry of the system database: one row per mandate and its payroll database.
CREATE TABLE dbo.Mandates (
  MandateID NVARCHAR(10) NOT NULL PRIMARY KEY,
  DBName NVARCHAR(128) NOT NULL,
  Language NVARCHAR(2) NOT NULL,
  SychronizeExternalDB BIT NOT NULL
)
GO
