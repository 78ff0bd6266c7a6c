-- Database objects that SqlProxy.CheckOut (LOCK_QUERY) and SqlProxy.ReleaseLock (RELEASELOCK_QUERY) call.

CREATE TABLE IF NOT EXISTS RecordLocks (
    Idx INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    RecNo INT NOT NULL,
    RecId INT NOT NULL,
    LockQuery TEXT,
    LockType INT NOT NULL,
    LockedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY RecordKey (RecNo, RecId)
);

DROP PROCEDURE IF EXISTS LockRecord;
DROP PROCEDURE IF EXISTS ReleaseRecord;

DELIMITER //

-- A free record (RecNo, RecId) is locked: p_LockIdx is the new lock's index, p_LockedBy 0.
-- A held one is not: p_LockIdx is 0, p_LockedBy the holding lock's index.
CREATE PROCEDURE LockRecord(IN p_RecNo INT, IN p_RecId INT, IN p_Query TEXT, IN p_LockType INT,
                            OUT p_LockIdx INT, OUT p_LockedBy INT)
BEGIN
    SET p_LockIdx = 0;
    SET p_LockedBy = 0;
    INSERT IGNORE INTO RecordLocks (RecNo, RecId, LockQuery, LockType)
        VALUES (p_RecNo, p_RecId, p_Query, p_LockType);
    IF ROW_COUNT() = 1 THEN
        SET p_LockIdx = LAST_INSERT_ID();
    ELSE
        SELECT Idx INTO p_LockedBy FROM RecordLocks WHERE RecNo = p_RecNo AND RecId = p_RecId;
    END IF;
END //

-- Drops the lock LockIdx and answers how many locks it released.
CREATE PROCEDURE ReleaseRecord(IN LockIdx INT)
BEGIN
    DELETE FROM RecordLocks WHERE Idx = LockIdx;
    SELECT ROW_COUNT() AS Released;
END //

DELIMITER ;
