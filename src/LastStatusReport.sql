CREATE TABLE dbo.LastStatusReport (SectionName nvarchar(100), WebFlowVersion nvarchar(50), Reason nvarchar(400));
