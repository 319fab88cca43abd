-- The bulletins database (MariaDB / MySQL). SetupDatabase.aspx runs it, one statement batch
-- between GO lines at a time; it can run again on an existing database.
CREATE DATABASE IF NOT EXISTS vaportal;
USE vaportal;
CREATE TABLE IF NOT EXISTS bulletins (
    TopicID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ParentTopicID INT NOT NULL DEFAULT 0,
    Author VARCHAR(100),
    Editor VARCHAR(100),
    Subject VARCHAR(255),
    Description TEXT,
    PostedDate DATETIME,
    EditedDate DATETIME,
    FromIP VARCHAR(50),
    View_num INT NOT NULL DEFAULT 0,
    Reply_num INT NOT NULL DEFAULT 0,
    IsPublished CHAR(1) NOT NULL DEFAULT '0'
)
GO
DROP PROCEDURE IF EXISTS addBulletin
GO
CREATE PROCEDURE addBulletin(IN p_parentTopicID INT, IN p_author VARCHAR(100), IN p_subject VARCHAR(255),
    IN p_description TEXT, IN p_fromIP VARCHAR(50), IN p_isPublished CHAR(1), OUT p_topicID INT)
BEGIN
    INSERT INTO bulletins (ParentTopicID, Author, Editor, Subject, Description, PostedDate, EditedDate, FromIP, IsPublished)
    VALUES (p_parentTopicID, p_author, p_author, p_subject, p_description, NOW(), NOW(), p_fromIP, p_isPublished);
    SET p_topicID = LAST_INSERT_ID();
END
GO
DROP PROCEDURE IF EXISTS editBulletin
GO
CREATE PROCEDURE editBulletin(IN p_topicID INT, IN p_parentTopicID INT, IN p_editor VARCHAR(100), IN p_subject VARCHAR(255),
    IN p_description TEXT, IN p_fromIP VARCHAR(50), IN p_isPublished CHAR(1), OUT p_editedDate DATETIME)
BEGIN
    SET p_editedDate = NOW();
    UPDATE bulletins SET ParentTopicID = p_parentTopicID, Editor = p_editor, Subject = p_subject, Description = p_description,
        FromIP = p_fromIP, IsPublished = p_isPublished, EditedDate = p_editedDate
    WHERE TopicID = p_topicID;
END
GO
