-- The tables and columns that Datafeed reads and writes. score rows are made by the broadcast
-- system that owns the database; this program only adds their score_tag rows.
CREATE TABLE IF NOT EXISTS league (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    code VARCHAR(16),
    name VARCHAR(64),
    datafeedChar VARCHAR(16)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS team (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    code VARCHAR(16),
    name VARCHAR(64),
    location VARCHAR(64),
    datafeedChar VARCHAR(16),
    leagueID INT
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS story_topic (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(128),
    broadcastName VARCHAR(128)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS story (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    header VARCHAR(128),
    storyText TEXT,
    topicID INT,
    datafeedID INT,
    datafeedChar VARCHAR(16),
    output TINYINT
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS story_tag (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    storyID INT NOT NULL,
    `key` VARCHAR(32),
    `value` TEXT,
    `type` VARCHAR(16),
    FOREIGN KEY (storyID) REFERENCES story (ID) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS score (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    datafeedID VARCHAR(32),
    leagueID INT
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS score_tag (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    scoreID INT,
    `key` VARCHAR(32),
    `value` TEXT,
    `type` VARCHAR(16)
) ENGINE=InnoDB;
