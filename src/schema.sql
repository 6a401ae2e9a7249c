-- Tables that src/Program.cs reads and writes.
CREATE DATABASE IF NOT EXISTS election_qc CHARACTER SET utf8mb4;
USE election_qc;

CREATE TABLE IF NOT EXISTS elc_party (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    prt_name_1 VARCHAR(255) NOT NULL,
    prt_name_2 VARCHAR(255) NOT NULL,
    prt_name_short_1 VARCHAR(50) NOT NULL,
    prt_name_short_2 VARCHAR(50) NOT NULL,
    prt_date DATE NOT NULL,
    prt_datafeedChar VARCHAR(50) NOT NULL,
    prt_main TINYINT NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS elc_riding (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    rdg_totalpolls INT NOT NULL,
    rdg_pollsreporting INT NOT NULL,
    rdg_ridingname_1 VARCHAR(255) NOT NULL,
    rdg_ridingname_2 VARCHAR(255) NOT NULL,
    rdg_date DATE NOT NULL,
    rdg_datafeedID INT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS elc_candidates (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    cnd_lastname VARCHAR(255) NOT NULL,
    cnd_firstname VARCHAR(255) NOT NULL,
    cnd_partyID INT NOT NULL,
    cnd_ridingID INT NOT NULL,
    cnd_date DATE NOT NULL,
    cnd_incumbent TINYINT NOT NULL
) ENGINE=InnoDB;
