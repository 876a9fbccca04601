-- framework_library's schema: the tables and the stored procedure that its code reads and writes.
-- Plain T-SQL, batches split on GO lines.

-- exception.HandleException writes one row a fault
CREATE TABLE pal_Exceptions (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClassName nvarchar(255) NULL,
    FunctionName nvarchar(255) NULL,
    Exception nvarchar(max) NULL,
    UserID int NULL,
    DateLogged datetime NULL
)
GO

-- oDispatchType, oDispatchStatus and oDispatch
CREATE TABLE DispatchType (
    recId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    dispatchType nvarchar(50) NOT NULL
)
GO

CREATE TABLE DispatchStatus (
    recId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    dispatchStatus nvarchar(50) NOT NULL
)
GO

CREATE TABLE Dispatch (
    recId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    type int NOT NULL,
    status int NOT NULL,
    dateSent datetime NULL,
    subject nvarchar(255) NULL,
    message nvarchar(max) NULL,
    attachments nvarchar(max) NULL,
    sender nvarchar(255) NULL,
    recipient nvarchar(255) NULL
)
GO

-- the lookup rows of enums.CommunicationType and enums.CommunicationStatus, with their values as ids
SET IDENTITY_INSERT DispatchType ON
INSERT INTO DispatchType (recId, dispatchType) VALUES (1, 'SMS'), (2, 'Email')
SET IDENTITY_INSERT DispatchType OFF
GO

SET IDENTITY_INSERT DispatchStatus ON
INSERT INTO DispatchStatus (recId, dispatchStatus) VALUES (0, 'NotSent'), (1, 'Success'), (2, 'Failed')
SET IDENTITY_INSERT DispatchStatus OFF
GO

-- constructor.GetCustomFields: a row per column of the query's result, as GetTableFields gives a table's
CREATE PROCEDURE ObjectCreatorProc @Query nvarchar(max)
AS
SELECT r.name AS fieldName, t.name AS dataType,
       CASE WHEN r.system_type_id IN (231, 239) THEN r.max_length / 2
            WHEN r.precision > 0 THEN r.precision
            ELSE r.max_length END AS dataLength
FROM sys.dm_exec_describe_first_result_set(@Query, NULL, 0) r
INNER JOIN systypes t ON t.xtype = r.system_type_id AND t.name <> 'sysname'
ORDER BY r.column_ordinal
GO
