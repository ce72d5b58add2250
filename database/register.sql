-- REGISTER, one a school (SQL Server catalog REGISTER, Access REGISTER.MDB).
CREATE TABLE AcademicYear (AcademicYearID INT, Description VARCHAR(50));
CREATE TABLE Parameters (ParamName VARCHAR(100), ParamValue VARCHAR(255));
