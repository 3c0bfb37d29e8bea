-- Payroll database schema, shared by every mandate database and the demo database.
CREATE SCHEMA Salary
GO
CREATE TABLE Salary.Periods (
  Period NVARCHAR(7) NOT NULL PRIMARY KEY,
  StartDate DATETIME NOT NULL,
  EndDate DATETIME NOT NULL,
  CurrentPeriod BIT NOT NULL
)
CREATE TABLE Salary.CodeList (
  CodeId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Period NVARCHAR(7) NOT NULL,
  CodeType NVARCHAR(20) NOT NULL,
  Description NVARCHAR(100) NOT NULL
)
CREATE TABLE Salary.Employees (
  EmployeeID INT NOT NULL,
  Period NVARCHAR(7) NOT NULL,
  EmployeeNumber NVARCHAR(5) NOT NULL,
  FirstName NVARCHAR(50) NOT NULL,
  LastName NVARCHAR(50) NOT NULL,
  AdressLine1 NVARCHAR(100) NOT NULL,
  AdressLine2 NVARCHAR(100) NOT NULL,
  PostalCode NVARCHAR(20) NOT NULL,
  City NVARCHAR(100) NOT NULL,
  Phone NVARCHAR(20) NOT NULL,
  CellPhone NVARCHAR(20) NOT NULL,
  Email NVARCHAR(100) NOT NULL,
  Sex NVARCHAR(1) NOT NULL,
  Birthday DATETIME NOT NULL,
  EntryDate DATETIME NOT NULL,
  RetireDate DATETIME NULL,
  Model BIT NOT NULL,
  CostCentre INT NULL REFERENCES Salary.CodeList (CodeId),
  PRIMARY KEY (EmployeeID, Period)
)
CREATE TABLE Salary.Contributions (
  Period NVARCHAR(7) NOT NULL,
  ContributionType NVARCHAR(10) NOT NULL,
  ContributionCode NVARCHAR(10) NOT NULL
)
CREATE TABLE Salary.WageTypes (
  WageTypeID INT NOT NULL PRIMARY KEY,
  Period NVARCHAR(7) NOT NULL,
  WageTypeNumber NVARCHAR(10) NOT NULL,
  SignNumber INT NULL,
  SignBase INT NULL,
  Operator NVARCHAR(1) NULL,
  Min DECIMAL(18,2) NULL,
  Max DECIMAL(18,2) NULL,
  Round DECIMAL(18,2) NULL,
  WageCertificate NVARCHAR(10) NULL,
  AuxiliaryWT BIT NOT NULL,
  ResetWT BIT NOT NULL,
  ProRata BIT NOT NULL,
  StatisticCategory NVARCHAR(10) NULL,
  InsuranceCategory NVARCHAR(10) NULL,
  Classification NVARCHAR(10) NULL,
  BaseWageType INT NULL
)
CREATE TABLE Salary.WageTypeCumulations (
  Period NVARCHAR(7) NOT NULL,
  WageTypeID INT NOT NULL,
  Cumulative INT NOT NULL
)
CREATE TABLE Salary.Insurances (
  Period NVARCHAR(7) NOT NULL,
  InsuranceType NVARCHAR(10) NOT NULL,
  InsuranceID NVARCHAR(10) NOT NULL,
  CustomerID NVARCHAR(20) NULL,
  ContractID NVARCHAR(20) NULL,
  CompanyName NVARCHAR(100) NULL
)
GO
