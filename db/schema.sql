-- MariaDB schema for the stored procedures that WebPMS.DataFactory calls.
-- DSN_OBDEREL and DSN_CHAT_TRANS both point at this database.
-- Inside a procedure a parameter hides a column of the same name, so columns are qualified.
CREATE DATABASE IF NOT EXISTS obderel CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'webpms'@'localhost' IDENTIFIED BY 'webpms';
CREATE USER IF NOT EXISTS 'webpms'@'127.0.0.1' IDENTIFIED BY 'webpms';
GRANT ALL ON obderel.* TO 'webpms'@'localhost';
GRANT ALL ON obderel.* TO 'webpms'@'127.0.0.1';
USE obderel;

CREATE TABLE IF NOT EXISTS workspaces (
  id INT AUTO_INCREMENT PRIMARY KEY,
  opspid BIGINT NOT NULL,
  status VARCHAR(10) NOT NULL,
  name VARCHAR(50) NOT NULL,
  language VARCHAR(10) NOT NULL,
  `desc` VARCHAR(200) NOT NULL DEFAULT ''
);

-- At most max_requests requests of a type from one IP address within period_minutes.
CREATE TABLE IF NOT EXISTS request_limits (
  opspid BIGINT NOT NULL,
  workspace VARCHAR(50) NOT NULL,
  reqtype VARCHAR(50) NOT NULL,
  max_requests INT NOT NULL,
  period_minutes INT NOT NULL,
  PRIMARY KEY (opspid, workspace, reqtype)
);

CREATE TABLE IF NOT EXISTS request_log (
  opspid BIGINT NOT NULL,
  workspace VARCHAR(50) NOT NULL,
  reqtype VARCHAR(50) NOT NULL,
  ipaddress VARCHAR(50) NOT NULL,
  reqdate DATETIME NOT NULL,
  KEY (opspid, workspace, reqtype, ipaddress, reqdate)
);

CREATE TABLE IF NOT EXISTS promo_code_links (
  code VARCHAR(50) PRIMARY KEY,
  url VARCHAR(500) NOT NULL
);

CREATE TABLE IF NOT EXISTS messages (
  messagekey VARCHAR(100) NOT NULL,
  languagecode INT NOT NULL,
  eventtype VARCHAR(20) NOT NULL,
  message VARCHAR(1000) NOT NULL,
  messagecode INT NOT NULL,
  httpstatuscode INT NOT NULL,
  PRIMARY KEY (messagekey, languagecode)
);

CREATE TABLE IF NOT EXISTS otp_attempts (
  mobileno VARCHAR(20) NOT NULL,
  ip VARCHAR(50) NOT NULL,
  appid VARCHAR(20) NOT NULL,
  otp VARCHAR(200),
  attempts INT NOT NULL DEFAULT 0,
  request_date DATETIME NOT NULL,
  PRIMARY KEY (mobileno, ip, appid)
);

CREATE TABLE IF NOT EXISTS chat_sessions (
  sessionid VARCHAR(100) PRIMARY KEY,
  loginid VARCHAR(100) NOT NULL,
  usergroupid DECIMAL(10),
  teamid DECIMAL(10),
  source VARCHAR(50),
  ip VARCHAR(50),
  last_activity DATETIME NOT NULL,
  live TINYINT NOT NULL DEFAULT 1,
  logout_time DATETIME,
  logout_reason VARCHAR(100),
  remarks VARCHAR(500)
);

DELIMITER //

DROP PROCEDURE IF EXISTS SPWMS_WS_ALL_SEL_V363 //
CREATE PROCEDURE SPWMS_WS_ALL_SEL_V363(IN OPSPID BIGINT)
BEGIN
  SELECT w.id, w.status, w.name, w.language, w.`desc` FROM workspaces w WHERE w.opspid = OPSPID ORDER BY w.id;
END //

-- Logs the request, then RES = 1 when the requests of this type from this IP within the
-- period exceed the configured maximum. No configured limit: nothing is logged and RES = 0.
DROP PROCEDURE IF EXISTS SPWMS_IP_CHECK_V3635 //
CREATE PROCEDURE SPWMS_IP_CHECK_V3635(OUT RES DECIMAL(3), IN OPSPID BIGINT, IN WORKSPACE VARCHAR(50), IN REQTYPE VARCHAR(50), IN REQDATE DATETIME, IN IPADDRESS VARCHAR(50))
BEGIN
  DECLARE maxRequests INT;
  DECLARE periodMinutes INT;
  SET RES = 0;
  SET maxRequests = (SELECT l.max_requests FROM request_limits l WHERE l.opspid = OPSPID AND l.workspace = WORKSPACE AND l.reqtype = REQTYPE);
  SET periodMinutes = (SELECT l.period_minutes FROM request_limits l WHERE l.opspid = OPSPID AND l.workspace = WORKSPACE AND l.reqtype = REQTYPE);
  IF maxRequests IS NOT NULL THEN
    INSERT INTO request_log (opspid, workspace, reqtype, ipaddress, reqdate) VALUES (OPSPID, WORKSPACE, REQTYPE, IPADDRESS, REQDATE);
    IF (SELECT COUNT(*) FROM request_log r WHERE r.opspid = OPSPID AND r.workspace = WORKSPACE AND r.reqtype = REQTYPE
        AND r.ipaddress = IPADDRESS AND r.reqdate > REQDATE - INTERVAL periodMinutes MINUTE) > maxRequests THEN
      SET RES = 1;
    END IF;
  END IF;
END //

DROP PROCEDURE IF EXISTS SPWMS_PROMO_CODE_LINK_V363 //
CREATE PROCEDURE SPWMS_PROMO_CODE_LINK_V363()
BEGIN
  SELECT p.code AS CODE, p.url AS URL FROM promo_code_links p ORDER BY p.code;
END //

DROP PROCEDURE IF EXISTS SPWMS_GET_MESSAGES_V1 //
CREATE PROCEDURE SPWMS_GET_MESSAGES_V1(IN ACTION VARCHAR(20), IN MESSAGEKEY VARCHAR(100), IN LANGUAGECODE DECIMAL(10))
BEGIN
  SELECT m.eventtype AS EVENTTYPE, m.message AS MESSAGE, m.messagekey AS MESSAGEKEY, m.messagecode AS MESSAGECODE,
         m.languagecode AS LANGUAGECODE, m.httpstatuscode AS HTTPSTATUSCODE
    FROM messages m
    WHERE ACTION = 'ALL' OR (m.messagekey = MESSAGEKEY AND m.languagecode = LANGUAGECODE);
END //

DROP PROCEDURE IF EXISTS SPWMS_OTP_GET_ATTEMPTS_V363 //
CREATE PROCEDURE SPWMS_OTP_GET_ATTEMPTS_V363(IN MOBILENO VARCHAR(20), IN APPID VARCHAR(20), IN IP VARCHAR(50))
BEGIN
  SELECT o.attempts, o.request_date FROM otp_attempts o WHERE o.mobileno = MOBILENO AND o.appid = APPID AND o.ip = IP;
END //

-- Stores the code and counts the attempt; OUTPUT = '1' while the count is within the limit.
DROP PROCEDURE IF EXISTS SPWMS_OTP_ATTEMPTS_DML_V364 //
CREATE PROCEDURE SPWMS_OTP_ATTEMPTS_DML_V364(IN MOBILENO VARCHAR(20), IN IP VARCHAR(50), IN APPID VARCHAR(20), IN OTP VARCHAR(200),
  IN ATTEMTSLIMIT VARCHAR(10), IN REQDARE DATETIME, OUT OUTPUT VARCHAR(10))
BEGIN
  INSERT INTO otp_attempts (mobileno, ip, appid, otp, attempts, request_date) VALUES (MOBILENO, IP, APPID, OTP, 1, REQDARE)
    ON DUPLICATE KEY UPDATE otp = VALUES(otp), attempts = attempts + 1, request_date = VALUES(request_date);
  SELECT IF(o.attempts <= CAST(ATTEMTSLIMIT AS SIGNED), '1', '0') INTO OUTPUT FROM otp_attempts o
    WHERE o.mobileno = MOBILENO AND o.ip = IP AND o.appid = APPID;
END //

DROP PROCEDURE IF EXISTS SPWMS_OTP_ATTEMPTS_DEC_V363 //
CREATE PROCEDURE SPWMS_OTP_ATTEMPTS_DEC_V363(IN MOBILENO VARCHAR(20), IN IP VARCHAR(50), IN APPID VARCHAR(20), IN LASTREQDARE DATETIME, IN REQDARE DATETIME)
BEGIN
  UPDATE otp_attempts o SET o.attempts = o.attempts - 1
    WHERE o.mobileno = MOBILENO AND o.ip = IP AND o.appid = APPID AND o.attempts > 0;
END //

DROP PROCEDURE IF EXISTS SPWMS_OTP_RESET_V363 //
CREATE PROCEDURE SPWMS_OTP_RESET_V363(IN MOBILENO VARCHAR(20), IN IP VARCHAR(50), IN APPID VARCHAR(20), IN REQDARE DATETIME)
BEGIN
  UPDATE otp_attempts o SET o.attempts = 0, o.request_date = REQDARE
    WHERE o.mobileno = MOBILENO AND o.ip = IP AND o.appid = APPID;
END //

DROP PROCEDURE IF EXISTS SPWMS_OTP_VALIDATE_V363 //
CREATE PROCEDURE SPWMS_OTP_VALIDATE_V363(IN MOBILENO VARCHAR(20), IN IP VARCHAR(50), IN APPID VARCHAR(20), IN OTP VARCHAR(200),
  IN REQDARE DATETIME, OUT OUTPUT VARCHAR(10))
BEGIN
  SET OUTPUT = IF(EXISTS (SELECT 1 FROM otp_attempts o WHERE o.mobileno = MOBILENO AND o.ip = IP AND o.appid = APPID AND o.otp = OTP), '1', '0');
END //

-- CHECK: retval 1 while the session is live, else 0. UPDATE: records activity (a new session
-- starts live). LOGOUT: ends the session with the reason. retval is 1 when a row was touched.
DROP PROCEDURE IF EXISTS SPCHAT_MANAGE_SESSION_V2 //
CREATE PROCEDURE SPCHAT_MANAGE_SESSION_V2(IN reqtype VARCHAR(20), IN sessionid VARCHAR(100), IN loginid VARCHAR(100), IN usergroupid DECIMAL(10),
  IN teamid DECIMAL(10), IN reqtime DATETIME, IN logout_reason VARCHAR(100), IN remarks VARCHAR(500), IN source VARCHAR(50), IN ip VARCHAR(50),
  OUT retval DECIMAL(10))
BEGIN
  IF reqtype = 'CHECK' THEN
    SET retval = IF(EXISTS (SELECT 1 FROM chat_sessions c WHERE c.sessionid = sessionid AND c.loginid = loginid AND c.live = 1), 1, 0);
  ELSEIF reqtype = 'UPDATE' THEN
    INSERT INTO chat_sessions (sessionid, loginid, usergroupid, teamid, source, ip, last_activity)
      VALUES (sessionid, loginid, usergroupid, teamid, source, ip, reqtime)
      ON DUPLICATE KEY UPDATE last_activity = VALUES(last_activity);
    SET retval = 1;
  ELSEIF reqtype = 'LOGOUT' THEN
    UPDATE chat_sessions c SET c.live = 0, c.logout_time = reqtime, c.logout_reason = logout_reason, c.remarks = remarks
      WHERE c.sessionid = sessionid AND c.loginid = loginid AND c.live = 1;
    SET retval = ROW_COUNT();
  ELSE
    SET retval = 0;
  END IF;
END //

DROP PROCEDURE IF EXISTS SPCHAT_MANAGE_SESSION_CHK_V2 //
CREATE PROCEDURE SPCHAT_MANAGE_SESSION_CHK_V2(IN reqtype VARCHAR(20), IN sessionid VARCHAR(100), IN loginid VARCHAR(100), IN usergroupid DECIMAL(10),
  IN teamid DECIMAL(10), IN reqtime DATETIME, IN logout_reason VARCHAR(100), IN remarks VARCHAR(500), IN source VARCHAR(50), IN ip VARCHAR(50),
  OUT retval DECIMAL(10))
BEGIN
  CALL SPCHAT_MANAGE_SESSION_V2(reqtype, sessionid, loginid, usergroupid, teamid, reqtime, logout_reason, remarks, source, ip, retval);
END //

DROP PROCEDURE IF EXISTS SPCHAT_SESSION_CLEAR_V1 //
CREATE PROCEDURE SPCHAT_SESSION_CLEAR_V1(IN sessionid VARCHAR(100), IN reqtime DATETIME, IN logout_reason VARCHAR(100), IN remarks VARCHAR(500), OUT retval DECIMAL(10))
BEGIN
  UPDATE chat_sessions c SET c.live = 0, c.logout_time = reqtime, c.logout_reason = logout_reason, c.remarks = remarks
    WHERE c.sessionid = sessionid AND c.live = 1;
  SET retval = ROW_COUNT();
END //

DELIMITER ;
