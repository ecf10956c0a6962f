-- Schema of database mse: the tables and the three stored procedures that MSE_LIB calls.
CREATE TABLE IF NOT EXISTS UserRole (UserName varchar(100), Role varchar(100));

CREATE TABLE IF NOT EXISTS RunRate (AssemblyLineAbbrv varchar(50), MfgGate varchar(50), SchedBeginDate timestamp,
    SchedEndDate timestamp, SchedRunRate int, PerformLevel1 int, PerformLevel2 int);

CREATE TABLE IF NOT EXISTS ScheduleRecord (AssemblyLineAbbrv varchar(50), MfgGate varchar(50), Report varchar(100),
    Q2C varchar(100), JobName varchar(100), TargetDate varchar(50), ShipDate varchar(50), Released varchar(50),
    Queued varchar(50), ActualStart varchar(50), SER varchar(100), RunTime varchar(50), ElecClpx varchar(50),
    MechClpx varchar(50), ScheduledStart varchar(50), ScheduledFinish varchar(50), ActualFinish varchar(50));

CREATE OR REPLACE FUNCTION sp_SelectUserRole("User" varchar) RETURNS TABLE (Role varchar) LANGUAGE sql AS $$
    SELECT Role FROM UserRole WHERE UserName = "User";
$$;

-- Inserts the run rate of a line, gate and period, or updates the record that has them; returns the records written.
CREATE OR REPLACE FUNCTION sp_InsertUpdateRunRate(pAssemblyLineAbbrv varchar, pMfgGate varchar, pSchedBeginDate timestamp,
    pSchedEndDate timestamp, pSchedRunRate int, pPerformLevel1 int, pPerformLevel2 int)
RETURNS TABLE (ROW_COUNT int) LANGUAGE sql AS $$
    WITH updated AS (
        UPDATE RunRate SET SchedRunRate = pSchedRunRate, PerformLevel1 = pPerformLevel1, PerformLevel2 = pPerformLevel2
        WHERE pSchedRunRate IS NOT NULL AND AssemblyLineAbbrv = pAssemblyLineAbbrv AND MfgGate = pMfgGate
            AND SchedBeginDate = pSchedBeginDate AND SchedEndDate = pSchedEndDate
        RETURNING 1),
    inserted AS (
        INSERT INTO RunRate
        SELECT pAssemblyLineAbbrv, pMfgGate, pSchedBeginDate, pSchedEndDate, pSchedRunRate, pPerformLevel1, pPerformLevel2
        WHERE pAssemblyLineAbbrv IS NOT NULL AND pMfgGate IS NOT NULL AND pSchedRunRate IS NOT NULL
            AND NOT EXISTS (SELECT 1 FROM updated)
        RETURNING 1)
    SELECT ((SELECT count(*) FROM updated) + (SELECT count(*) FROM inserted))::int;
$$;

CREATE OR REPLACE FUNCTION sp_SelectScheduleRecord(pAssemblyLineAbbrv varchar, pMfgGate varchar, pReport varchar)
RETURNS TABLE (Q2C varchar, JobName varchar, TargetDate varchar, ShipDate varchar, Released varchar, Queued varchar,
    ActualStart varchar, SER varchar, RunTime varchar, ElecClpx varchar, MechClpx varchar, ScheduledStart varchar,
    ScheduledFinish varchar, ActualFinish varchar) LANGUAGE sql AS $$
    SELECT Q2C, JobName, TargetDate, ShipDate, Released, Queued, ActualStart, SER, RunTime, ElecClpx, MechClpx,
        ScheduledStart, ScheduledFinish, ActualFinish
    FROM ScheduleRecord WHERE AssemblyLineAbbrv = pAssemblyLineAbbrv AND MfgGate = pMfgGate AND Report = pReport;
$$;
