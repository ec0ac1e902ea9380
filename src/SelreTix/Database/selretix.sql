-- The StraightShot server: database selretix on MariaDB, the account the app connects with, the
-- tables it mirrors to and every stored procedure the repositories call. Safe to load again: tables
-- are kept, procedures are replaced.
CREATE DATABASE IF NOT EXISTS selretix CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'selretix_app'@'localhost' IDENTIFIED BY 'selretix_app';
CREATE USER IF NOT EXISTS 'selretix_app'@'127.0.0.1' IDENTIFIED BY 'selretix_app';
GRANT ALL PRIVILEGES ON selretix.* TO 'selretix_app'@'localhost';
GRANT ALL PRIVILEGES ON selretix.* TO 'selretix_app'@'127.0.0.1';
USE selretix;

CREATE TABLE IF NOT EXISTS app_users (
    user_id VARCHAR(64) PRIMARY KEY,
    user_first_name VARCHAR(100) NOT NULL,
    user_last_name VARCHAR(100),
    user_login_id VARCHAR(200) NOT NULL,
    user_password VARCHAR(200),
    user_inactive INT DEFAULT 0,
    device_guid VARCHAR(64),
    date_created DATETIME,
    date_last_accessed DATETIME,
    UNIQUE KEY ux_app_users_login (user_login_id)
);

CREATE TABLE IF NOT EXISTS participants (
    pid VARCHAR(64) PRIMARY KEY,
    user_id VARCHAR(64) NOT NULL,
    participant_fname VARCHAR(100) NOT NULL,
    participant_lname VARCHAR(100) NOT NULL,
    participant_highscore DOUBLE DEFAULT 0,
    inactive INT,
    create_date DATETIME
);

CREATE TABLE IF NOT EXISTS events (
    eid VARCHAR(64) PRIMARY KEY,
    user_id VARCHAR(64) NOT NULL,
    event_name VARCHAR(200) NOT NULL,
    event_type VARCHAR(20) NOT NULL,
    event_distance INT,
    event_distance_unit VARCHAR(40),
    create_date DATETIME
);

CREATE TABLE IF NOT EXISTS events_detail (
    eid_id VARCHAR(64) PRIMARY KEY,
    user_id VARCHAR(64) NOT NULL,
    eid VARCHAR(64) NOT NULL,
    pid VARCHAR(64),
    shoot_round VARCHAR(20),
    ring1 INT, ring2 INT, ring3 INT, ring4 INT, ring5 INT,
    round_summary DOUBLE,
    date_created DATETIME
);

CREATE TABLE IF NOT EXISTS shared_events (
    shared_eid VARCHAR(64) PRIMARY KEY,
    shared_user_id VARCHAR(64) NOT NULL,
    shared_invitee_user VARCHAR(64),
    shared_event_eid VARCHAR(64),
    shared_event_name VARCHAR(200) NOT NULL,
    shared_event_type VARCHAR(20),
    shared_event_distance INT DEFAULT 0,
    shared_event_distance_unit VARCHAR(40),
    shared_event_num_arrows INT DEFAULT 0,
    shared_rounds_completed INT DEFAULT 0,
    shared_rounds_To_Completed INT DEFAULT 0,
    shared_event_status VARCHAR(20) DEFAULT 'New',
    shared_date_created DATETIME,
    shared_date_updated DATETIME
);

CREATE TABLE IF NOT EXISTS shared_invitees (
    invitee_id VARCHAR(64) PRIMARY KEY,
    invitee_user_id VARCHAR(64) NOT NULL,
    invitee_status VARCHAR(20),
    shared_event_id VARCHAR(64) NOT NULL,
    date_created DATETIME
);

CREATE TABLE IF NOT EXISTS shared_events_participants (
    shared_pid VARCHAR(64) PRIMARY KEY,
    shared_user_id VARCHAR(64) NOT NULL,
    shared_user_pid VARCHAR(64) NOT NULL,
    shared_is_remote_owner VARCHAR(1),
    shared_event_id VARCHAR(64) NOT NULL,
    shared_date_created DATETIME,
    shared_date_updated DATETIME
);

CREATE TABLE IF NOT EXISTS shared_events_detail (
    shared_detail_id INT AUTO_INCREMENT PRIMARY KEY,
    shared_event_id VARCHAR(64) NOT NULL,
    shared_user_pid VARCHAR(64) NOT NULL,
    shared_shoot_round VARCHAR(20),
    shared_missing INT, shared_ring1 INT, shared_ring2 INT, shared_ring3 INT, shared_ring4 INT,
    shared_round_summary DOUBLE,
    date_created DATETIME
);

DELIMITER //

-- ---------------- users ----------------
CREATE OR REPLACE PROCEDURE insertNewAppUser(IN _newguid VARCHAR(64), IN _user_id VARCHAR(64),
    IN _user_first_name VARCHAR(100), IN _user_last_name VARCHAR(100), IN _user_login_id VARCHAR(200),
    IN _user_password VARCHAR(200))
BEGIN
    INSERT INTO app_users (user_id, user_first_name, user_last_name, user_login_id, user_password,
                           user_inactive, device_guid, date_created, date_last_accessed)
    VALUES (_user_id, _user_first_name, _user_last_name, _user_login_id, _user_password, 0, _newguid, NOW(), NOW());
END //

CREATE OR REPLACE PROCEDURE changeAppUserDevice(IN _user_id VARCHAR(64), IN _device_guid VARCHAR(64))
BEGIN
    UPDATE app_users SET device_guid = _device_guid, date_last_accessed = NOW() WHERE user_id = _user_id;
END //

CREATE OR REPLACE PROCEDURE selectAppUser(IN _user_login_id VARCHAR(200))
BEGIN
    SELECT user_id AS UserId, user_first_name AS FirstName, user_last_name AS LastName,
           user_login_id AS LoginId, user_password AS Password, user_inactive AS Inactive,
           device_guid AS DeviceGuid, date_last_accessed AS DateLastAccessed, date_created AS DateCreated
    FROM app_users WHERE user_login_id = _user_login_id;
END //

CREATE OR REPLACE PROCEDURE selectAppUserId(IN _user_id VARCHAR(64))
BEGIN
    SELECT user_id AS UserId, user_first_name AS FirstName, user_last_name AS LastName,
           user_login_id AS LoginId, user_password AS Password, user_inactive AS Inactive,
           device_guid AS DeviceGuid, date_last_accessed AS DateLastAccessed, date_created AS DateCreated
    FROM app_users WHERE user_id = _user_id;
END //

-- ---------------- participants ----------------
CREATE OR REPLACE PROCEDURE insertparticipant(IN _user_id VARCHAR(64), IN _fname VARCHAR(100),
    IN _lname VARCHAR(100), IN _highscore DOUBLE, IN _pid VARCHAR(64), IN _inactive INT)
BEGIN
    INSERT INTO participants (pid, user_id, participant_fname, participant_lname, participant_highscore, inactive, create_date)
    VALUES (_pid, _user_id, _fname, _lname, _highscore, _inactive, NOW());
END //

CREATE OR REPLACE PROCEDURE changeParticipant(IN _user_id VARCHAR(64), IN _pid VARCHAR(64),
    IN _fname VARCHAR(100), IN _lname VARCHAR(100))
BEGIN
    UPDATE participants SET participant_fname = _fname, participant_lname = _lname
    WHERE pid = _pid AND user_id = _user_id;
END //

-- _inactive as the app's onlyActive: 1 keeps the active participants only, 0 returns them all.
CREATE OR REPLACE PROCEDURE getAllParticipants(IN _user_id VARCHAR(64), IN _inactive INT)
BEGIN
    SELECT pid AS Pid, user_id AS UserId, participant_fname AS FirstName, participant_lname AS LastName,
           participant_highscore AS HighScore, inactive AS Inactive, create_date AS CreateDate
    FROM participants
    WHERE user_id = _user_id AND (_inactive = 0 OR IFNULL(inactive, 0) = 0)
    ORDER BY participant_lname, participant_fname;
END //

-- The user's own participants ('o' the owner, 'l' local) and the owners of every other user ('r').
CREATE OR REPLACE PROCEDURE getSharedAllParticipants(IN _user_id VARCHAR(64))
BEGIN
    SELECT IF(IFNULL(par.inactive, 0) = 0, 'l', 'o') AS PType, par.pid AS Pid, par.user_id AS UserId,
           par.participant_fname AS FirstName, par.participant_lname AS LastName,
           par.create_date AS CreateDate, '' AS UserLoginId
    FROM participants par
    WHERE par.user_id = _user_id AND IFNULL(par.inactive, 0) <> 1
    UNION ALL
    SELECT 'r', par.pid, par.user_id, par.participant_fname, par.participant_lname, par.create_date, app.user_login_id
    FROM participants par
    INNER JOIN app_users app ON app.user_id = par.user_id
    WHERE par.user_id <> _user_id AND par.inactive = 2
    ORDER BY UserLoginId DESC, LastName, FirstName;
END //

-- ---------------- events and rounds ----------------
CREATE OR REPLACE PROCEDURE insertEvent(IN Event_id VARCHAR(64), IN User_Id VARCHAR(64), IN Event_name VARCHAR(200),
    IN Event_type VARCHAR(20), IN Event_distance INT, IN Event_distance_unit VARCHAR(40))
BEGIN
    INSERT INTO events (eid, user_id, event_name, event_type, event_distance, event_distance_unit, create_date)
    VALUES (Event_id, User_Id, Event_name, Event_type, Event_distance, Event_distance_unit, NOW());
END //

CREATE OR REPLACE PROCEDURE getAllEvents(IN OldUserID VARCHAR(64))
BEGIN
    SELECT eid AS Eid, user_id AS UserId, event_name AS EventName, event_type AS EventType,
           event_distance AS EventDistance, event_distance_unit AS EventDistanceUnit, create_date AS CreateDate
    FROM events WHERE user_id = OldUserID;
END //

CREATE OR REPLACE PROCEDURE insertEventResults(IN p_EideId VARCHAR(64), IN p_userID VARCHAR(64), IN p_Eid VARCHAR(64),
    IN p_Pid VARCHAR(64), IN p_ShootRound VARCHAR(20), IN p_Ring1 INT, IN p_Ring2 INT, IN p_Ring3 INT,
    IN p_Ring4 INT, IN p_Ring5 INT, IN p_RoundSummary DOUBLE)
BEGIN
    INSERT INTO events_detail (eid_id, user_id, eid, pid, shoot_round, ring1, ring2, ring3, ring4, ring5, round_summary, date_created)
    VALUES (p_EideId, p_userID, p_Eid, p_Pid, p_ShootRound, p_Ring1, p_Ring2, p_Ring3, p_Ring4, p_Ring5, p_RoundSummary, NOW());
END //

CREATE OR REPLACE PROCEDURE getAllEventDetails(IN p_OldUserID VARCHAR(64))
BEGIN
    SELECT eid_id AS EidId, user_id AS UserId, eid AS Eid, pid AS Pid, shoot_round AS ShootRound,
           ring1 AS Ring1, ring2 AS Ring2, ring3 AS Ring3, ring4 AS Ring4, ring5 AS Ring5,
           round_summary AS RoundSummary, date_created AS DateCreated
    FROM events_detail WHERE user_id = p_OldUserID;
END //

-- ---------------- shared events ----------------
CREATE OR REPLACE PROCEDURE insertSharedEvent(IN _Event_id VARCHAR(64), IN _User_Id VARCHAR(64),
    IN _Shared_invitee_user_id VARCHAR(64), IN _SharedEvent_id VARCHAR(64), IN _Event_name VARCHAR(200),
    IN _Event_type VARCHAR(20), IN _Event_distance INT, IN _Event_distance_unit VARCHAR(40),
    IN _Num_Arrows INT, IN _Rounds_To_Complete INT)
BEGIN
    INSERT INTO shared_events (shared_eid, shared_user_id, shared_invitee_user, shared_event_eid, shared_event_name,
        shared_event_type, shared_event_distance, shared_event_distance_unit, shared_event_num_arrows,
        shared_rounds_completed, shared_rounds_To_Completed, shared_event_status, shared_date_created, shared_date_updated)
    VALUES (_SharedEvent_id, _User_Id, _Shared_invitee_user_id, _Event_id, _Event_name, _Event_type, _Event_distance,
        _Event_distance_unit, _Num_Arrows, 0, _Rounds_To_Complete, 'New', NOW(), NOW());
END //

CREATE OR REPLACE PROCEDURE insertSharedInvitee(IN shared_invitee_id VARCHAR(64), IN shared_invitee_user_id VARCHAR(64),
    IN resend_invitee VARCHAR(1), IN shared_event_id VARCHAR(64))
BEGIN
    INSERT INTO shared_invitees (invitee_id, invitee_user_id, invitee_status, shared_event_id, date_created)
    VALUES (shared_invitee_id, shared_invitee_user_id, IF(resend_invitee = 'y', 'Resent', 'Invited'), shared_event_id, NOW());
END //

CREATE OR REPLACE PROCEDURE insertSharedParticipant(IN _shared_pid VARCHAR(64), IN _user_id VARCHAR(64),
    IN _par_pid VARCHAR(64), IN _inactive INT, IN _shared_eid VARCHAR(64))
BEGIN
    INSERT INTO shared_events_participants (shared_pid, shared_user_id, shared_user_pid, shared_is_remote_owner,
        shared_event_id, shared_date_created, shared_date_updated)
    SELECT _shared_pid, _user_id, _par_pid, IF(se.shared_user_id = _user_id, 'n', 'y'), _shared_eid, NOW(), NOW()
    FROM shared_events se WHERE se.shared_eid = _shared_eid;
END //

CREATE OR REPLACE PROCEDURE selectSharedEvent(IN shared_event_id VARCHAR(64))
BEGIN
    SELECT shared_event_eid AS Eid, shared_user_id AS UserId, shared_invitee_user AS Invitee_UserId,
           shared_eid AS SharedEid, shared_event_name AS EventName, shared_event_type AS EventType,
           shared_event_distance AS EventDistance, shared_event_distance_unit AS EventDistanceUnit,
           shared_event_num_arrows AS EventNumArrows, shared_rounds_To_Completed AS RoundsToComplete,
           shared_date_created AS CreateDate
    FROM shared_events WHERE shared_eid = shared_event_id;
END //

-- The event's participants that belong to the given user.
CREATE OR REPLACE PROCEDURE selectSharedParticipants(IN _user_id VARCHAR(64), IN _shared_event_id VARCHAR(64))
BEGIN
    SELECT sep.shared_user_pid AS Pid, sep.shared_pid AS SharedPid, sep.shared_user_id AS UserId,
           par.participant_fname AS FirstName, par.participant_lname AS LastName, par.inactive AS Inactive
    FROM shared_events_participants sep
    INNER JOIN participants par ON par.pid = sep.shared_user_pid
    WHERE sep.shared_event_id = _shared_event_id AND sep.shared_user_id = _user_id
    ORDER BY par.participant_lname, par.participant_fname;
END //

CREATE OR REPLACE PROCEDURE insertShared_EventDetails(IN p_sharedEventId VARCHAR(64), IN p_pid VARCHAR(64),
    IN p_shootRound VARCHAR(20), IN p_missing INT, IN p_ring1 INT, IN p_ring2 INT, IN p_ring3 INT, IN p_ring4 INT,
    IN p_roundSummary DOUBLE)
BEGIN
    INSERT INTO shared_events_detail (shared_event_id, shared_user_pid, shared_shoot_round, shared_missing,
        shared_ring1, shared_ring2, shared_ring3, shared_ring4, shared_round_summary, date_created)
    VALUES (p_sharedEventId, p_pid, p_shootRound, p_missing, p_ring1, p_ring2, p_ring3, p_ring4, p_roundSummary, NOW());
END //

-- Sets and returns the event's status: Done once every shared participant has all its rounds,
-- InGame once any round is in, else New.
CREATE OR REPLACE PROCEDURE updateSharedEvent(IN shared_event_id VARCHAR(64))
BEGIN
    DECLARE _rounds INT;
    DECLARE _unfinished INT;
    DECLARE _played INT;
    SELECT shared_rounds_To_Completed INTO _rounds FROM shared_events WHERE shared_eid = shared_event_id;
    SELECT COUNT(*) INTO _unfinished FROM shared_events_participants sep
    WHERE sep.shared_event_id = shared_event_id
      AND (SELECT COUNT(*) FROM shared_events_detail sed
           WHERE sed.shared_event_id = shared_event_id AND sed.shared_user_pid = sep.shared_user_pid) < _rounds;
    SELECT COUNT(*) INTO _played FROM shared_events_detail sed WHERE sed.shared_event_id = shared_event_id;
    UPDATE shared_events
    SET shared_event_status = IF(_unfinished = 0, 'Done', IF(_played > 0, 'InGame', 'New')),
        shared_rounds_completed = _played,
        shared_date_updated = NOW()
    WHERE shared_eid = shared_event_id;
    SELECT shared_event_status FROM shared_events WHERE shared_eid = shared_event_id;
END //

-- The shared events the user created or plays in; HasRound is NULL until the user's own
-- participants have a round in the event.
CREATE OR REPLACE PROCEDURE selectSharedEventsByUser_test(IN local_UserId VARCHAR(64))
BEGIN
    SELECT CONCAT(cre.user_first_name, ' ', cre.user_last_name) AS CreatorName,
           CONCAT(inv.user_first_name, ' ', inv.user_last_name) AS InviteeName,
           se.shared_event_name AS EventName,
           (SELECT COUNT(*) FROM shared_events_participants sep WHERE sep.shared_event_id = se.shared_eid) AS ParticipantsCount,
           (SELECT COUNT(*) FROM shared_events_detail sed WHERE sed.shared_event_id = se.shared_eid) AS ParticipantsDtlCount,
           (SELECT MAX('y') FROM shared_events_detail sed
            INNER JOIN shared_events_participants sep
                ON sep.shared_event_id = sed.shared_event_id AND sep.shared_user_pid = sed.shared_user_pid
            WHERE sed.shared_event_id = se.shared_eid AND sep.shared_user_id = local_UserId) AS HasRound,
           se.shared_event_status AS EventStatus,
           se.shared_user_id AS EventCreator,
           local_UserId AS LogonUser,
           se.shared_eid AS SharedEventId,
           (SELECT CONCAT(me.user_first_name, ' ', me.user_last_name) FROM app_users me WHERE me.user_id = local_UserId) AS Player
    FROM shared_events se
    INNER JOIN app_users cre ON cre.user_id = se.shared_user_id
    LEFT JOIN app_users inv ON inv.user_id = se.shared_invitee_user
    WHERE se.shared_user_id = local_UserId
       OR EXISTS (SELECT 1 FROM shared_events_participants sep
                  WHERE sep.shared_event_id = se.shared_eid AND sep.shared_user_id = local_UserId)
    ORDER BY se.shared_date_created DESC;
END //

-- The final results: the event, its participants, their totals best first, and one row a round.
CREATE OR REPLACE PROCEDURE getFinalSharedEventResults(IN _shared_event_id VARCHAR(64))
BEGIN
    SELECT shared_event_name AS SharedEventName, shared_event_type AS EventTypeName,
           shared_event_distance AS SharedEventDistance, shared_event_distance_unit AS SharedEventDistanceUnit,
           shared_event_num_arrows AS SharedEventNumArrows, shared_rounds_To_Completed AS SharedRoundsToCompleted,
           shared_event_status AS SharedEventStatus
    FROM shared_events WHERE shared_eid = _shared_event_id;

    SELECT par.participant_fname AS ParticipantFname, par.participant_lname AS ParticipantLname
    FROM shared_events_participants sep
    INNER JOIN participants par ON par.pid = sep.shared_user_pid
    WHERE sep.shared_event_id = _shared_event_id;

    SELECT par.participant_fname AS ParticipantFirstName, par.participant_lname AS ParticipantLastName,
           sep.shared_user_pid AS SharedUserPid,
           CAST(ROUND(IFNULL(SUM(sed.shared_round_summary), 0)) AS SIGNED) AS EventTotal
    FROM shared_events_participants sep
    INNER JOIN participants par ON par.pid = sep.shared_user_pid
    LEFT JOIN shared_events_detail sed
        ON sed.shared_event_id = sep.shared_event_id AND sed.shared_user_pid = sep.shared_user_pid
    WHERE sep.shared_event_id = _shared_event_id
    GROUP BY par.participant_fname, par.participant_lname, sep.shared_user_pid
    ORDER BY EventTotal DESC;

    SELECT par.participant_fname AS ParticipantFname, par.participant_lname AS ParticipantLname,
           sed.shared_shoot_round AS SharedShootRound, sed.shared_missing AS Missed,
           sed.shared_ring1 AS Black, sed.shared_ring2 AS Blue, sed.shared_ring3 AS Red, sed.shared_ring4 AS Yellow,
           CAST(ROUND(sed.shared_round_summary) AS SIGNED) AS SharedRoundSummary
    FROM shared_events_detail sed
    INNER JOIN participants par ON par.pid = sed.shared_user_pid
    WHERE sed.shared_event_id = _shared_event_id
    ORDER BY sed.shared_detail_id;
END //

-- Name and login id of each user that has a participant in the event.
CREATE OR REPLACE PROCEDURE getSharedEventRecipients(IN _shared_event_id VARCHAR(64))
BEGIN
    SELECT CONCAT(app.user_first_name, ' ', app.user_last_name) AS ParticipantName, app.user_login_id AS LoginId
    FROM app_users app
    WHERE app.user_id IN (SELECT sep.shared_user_id FROM shared_events_participants sep
                          WHERE sep.shared_event_id = _shared_event_id);
END //

DELIMITER ;
