-- dalteVo's database on MariaDB (the start command loads it into an empty database). Times are the server's, UTC+8.

CREATE TABLE UserData (
  open_id    VARCHAR(100) NOT NULL PRIMARY KEY,
  username   VARCHAR(100),
  beans1     INT NOT NULL DEFAULT 0,
  beans2     INT NOT NULL DEFAULT 0,
  invitecode VARCHAR(50)
);

CREATE TABLE TransDataTmp (
  id        INT AUTO_INCREMENT PRIMARY KEY,
  datalist  LONGTEXT NOT NULL,
  SendIP    VARCHAR(50),
  DataCount INT NOT NULL,
  InDBDT    DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE TransLog (
  id             INT AUTO_INCREMENT PRIMARY KEY,
  open_id        VARCHAR(100) NOT NULL,
  brand_id       VARCHAR(10),
  ad_id          INT NOT NULL,
  finishtime     DATETIME NOT NULL,
  beans1         INT NOT NULL DEFAULT 0,
  beans2         INT NOT NULL DEFAULT 0,
  card1          CHAR(1) NOT NULL DEFAULT '0',
  card2          CHAR(1) NOT NULL DEFAULT '0',
  receiveGroupID VARCHAR(100),
  InDBDT         DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (open_id, InDBDT)
);

CREATE TABLE MissionList (
  ad_id      INT NOT NULL PRIMARY KEY,
  title      VARCHAR(100),
  beans1     INT NOT NULL DEFAULT 0,
  beans2     INT NOT NULL DEFAULT 0,
  campaignID VARCHAR(100),
  token      VARCHAR(200)
);

CREATE TABLE GamePointList (
  id      INT AUTO_INCREMENT PRIMARY KEY,
  open_id VARCHAR(100) NOT NULL,
  ad_id   INT NOT NULL,
  opddate CHAR(8) NOT NULL,
  beans1  INT NOT NULL DEFAULT 0,
  beans2  INT NOT NULL DEFAULT 0,
  InDBDT  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (open_id, opddate, ad_id)
);

CREATE TABLE InviteCodeList (
  UnitName   VARCHAR(100) NOT NULL,
  invitecode VARCHAR(50) NOT NULL PRIMARY KEY,
  usecount   INT NOT NULL DEFAULT 0
);

CREATE TABLE CampaignLog (
  id       INT AUTO_INCREMENT PRIMARY KEY,
  open_id  VARCHAR(100) NOT NULL,
  ad_id    INT NOT NULL,
  body     TEXT,
  response TEXT,
  InDBDT   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE VIEW vw_UserTransLog AS
  SELECT t.*, m.title FROM TransLog t LEFT JOIN MissionList m ON m.ad_id = t.ad_id;

CREATE VIEW vm_TrackingLog AS
  SELECT opddate, ad_id, COUNT(*) AS plays, CAST(SUM(beans1) AS SIGNED) AS beans1, CAST(SUM(beans2) AS SIGNED) AS beans2
  FROM GamePointList GROUP BY opddate, ad_id ORDER BY opddate DESC, ad_id;

DELIMITER //

CREATE PROCEDURE sp_UserLogin(IN open_id_in VARCHAR(100), IN username_in VARCHAR(100))
BEGIN
  INSERT INTO UserData (open_id, username) VALUES (open_id_in, username_in)
    ON DUPLICATE KEY UPDATE username = username_in;
  SELECT '0000' AS code, '成功' AS msg;
END //

CREATE PROCEDURE sp_InveiteCode(IN open_id_in VARCHAR(100), IN invitecode_in VARCHAR(50))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM InviteCodeList WHERE invitecode = invitecode_in) THEN
    SELECT 'E001' AS code, '認同碼錯誤' AS msg;
  ELSEIF EXISTS (SELECT 1 FROM UserData WHERE open_id = open_id_in AND invitecode IS NOT NULL) THEN
    SELECT 'E002' AS code, '已輸入過認同碼' AS msg;
  ELSE
    UPDATE UserData SET invitecode = invitecode_in WHERE open_id = open_id_in;
    UPDATE InviteCodeList SET usecount = usecount + 1 WHERE invitecode = invitecode_in;
    SELECT '0000' AS code, '成功' AS msg;
  END IF;
END //

-- one play of a daily game (ad_id 23 or 24) a day
CREATE PROCEDURE sp_GamePoint(IN open_id_in VARCHAR(100), IN ad_id_in INT, IN beans1_in INT, IN beans2_in INT)
BEGIN
  DECLARE today CHAR(8) DEFAULT DATE_FORMAT(NOW(), '%Y%m%d');
  IF EXISTS (SELECT 1 FROM GamePointList WHERE open_id = open_id_in AND opddate = today AND ad_id = ad_id_in) THEN
    SELECT 'E001' AS code, '今⽇已結算！' AS msg;
  ELSE
    INSERT INTO GamePointList (open_id, ad_id, opddate, beans1, beans2) VALUES (open_id_in, ad_id_in, today, beans1_in, beans2_in);
    INSERT INTO TransLog (open_id, ad_id, finishtime, beans1, beans2) VALUES (open_id_in, ad_id_in, NOW(), beans1_in, beans2_in);
    UPDATE UserData SET beans1 = beans1 + beans1_in, beans2 = beans2 + beans2_in WHERE open_id = open_id_in;
    SELECT '0000' AS code, '成功' AS msg;
  END IF;
END //

CREATE PROCEDURE sp_Game1(IN open_id_in VARCHAR(100), IN beans1_in INT, IN beans2_in INT)
BEGIN
  CALL sp_GamePoint(open_id_in, 23, beans1_in, beans2_in);
END //

CREATE PROCEDURE sp_Game2(IN open_id_in VARCHAR(100), IN beans1_in INT, IN beans2_in INT)
BEGIN
  CALL sp_GamePoint(open_id_in, 24, beans1_in, beans2_in);
END //

CREATE PROCEDURE sp_QRCode(IN open_id_in VARCHAR(100), IN campaignID_in VARCHAR(100))
BEGIN
  DECLARE m_ad_id INT DEFAULT (SELECT ad_id FROM MissionList WHERE campaignID = campaignID_in LIMIT 1);
  IF m_ad_id IS NULL THEN
    SELECT 'E002' AS code, '查無直播任務' AS msg;
  ELSEIF EXISTS (SELECT 1 FROM TransLog WHERE open_id = open_id_in AND ad_id = m_ad_id) THEN
    SELECT 'E003' AS code, '已完成直播任務' AS msg;
  ELSE
    INSERT INTO TransLog (open_id, ad_id, finishtime, beans1, beans2)
      SELECT open_id_in, ad_id, NOW(), beans1, beans2 FROM MissionList WHERE ad_id = m_ad_id;
    UPDATE UserData u JOIN MissionList m ON m.ad_id = m_ad_id
      SET u.beans1 = u.beans1 + m.beans1, u.beans2 = u.beans2 + m.beans2 WHERE u.open_id = open_id_in;
    SELECT '0000' AS code, '成功' AS msg;
  END IF;
END //

-- usebeans 1 pays the prize with beans1, 2 with beans2 (MissionList holds its cost as negative beans)
CREATE PROCEDURE sp_CampaignReceive(IN open_id_in VARCHAR(100), IN ad_id_in INT, IN receiveGroupID_in VARCHAR(100), IN usebeans_in INT)
BEGIN
  INSERT INTO TransLog (open_id, ad_id, finishtime, beans1, beans2, receiveGroupID)
    SELECT open_id_in, ad_id, NOW(), IF(usebeans_in = 1, beans1, 0), IF(usebeans_in = 2, beans2, 0), receiveGroupID_in
    FROM MissionList WHERE ad_id = ad_id_in;
  UPDATE UserData u JOIN MissionList m ON m.ad_id = ad_id_in
    SET u.beans1 = u.beans1 + IF(usebeans_in = 1, m.beans1, 0), u.beans2 = u.beans2 + IF(usebeans_in = 2, m.beans2, 0)
    WHERE u.open_id = open_id_in;
  SELECT '0000' AS code, '成功' AS msg;
END //

-- each row of an uploaded batch is a finished task: a TransLog row and its mission's beans for the user
CREATE TRIGGER tr_TransDataTmp AFTER INSERT ON TransDataTmp FOR EACH ROW
BEGIN
  INSERT INTO TransLog (open_id, brand_id, ad_id, finishtime, beans1, beans2)
    SELECT j.open_id, j.brand_id, j.ad_id, j.finishtime, IFNULL(m.beans1, 0), IFNULL(m.beans2, 0)
    FROM JSON_TABLE(NEW.datalist, '$[*]' COLUMNS (open_id VARCHAR(100) PATH '$.open_id', brand_id VARCHAR(10) PATH '$.brand_id',
                    ad_id INT PATH '$.ad_id', finishtime DATETIME PATH '$.timestamp')) j
    LEFT JOIN MissionList m ON m.ad_id = j.ad_id;
  UPDATE UserData u JOIN (
      SELECT j.open_id, SUM(m.beans1) AS beans1, SUM(m.beans2) AS beans2
      FROM JSON_TABLE(NEW.datalist, '$[*]' COLUMNS (open_id VARCHAR(100) PATH '$.open_id', ad_id INT PATH '$.ad_id')) j
      JOIN MissionList m ON m.ad_id = j.ad_id GROUP BY j.open_id) s ON s.open_id = u.open_id
    SET u.beans1 = u.beans1 + s.beans1, u.beans2 = u.beans2 + s.beans2;
END //

DELIMITER ;
