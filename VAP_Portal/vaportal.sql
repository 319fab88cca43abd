-- The portal's database (App_Data/vaportal.mdb), which the build makes from this file.
CREATE TABLE hosts (
    Host_id INTEGER PRIMARY KEY AUTOINCREMENT,
    Host_name TEXT,
    Port TEXT,
    Gateway TEXT,
    DeploymentRDPSettings TEXT,
    DeploymentRDPSettings2 TEXT
);
CREATE TABLE programs (
    Prog_id INTEGER PRIMARY KEY AUTOINCREMENT,
    Prog_name TEXT,
    Name TEXT,
    Path TEXT,
    ShortPath TEXT,
    IconPath TEXT,
    ShowInTSWA SMALLINT,
    Host_id INTEGER,
    Parent_id INTEGER,
    Prog_type TEXT
);
CREATE TABLE permissions (
    Prog_id INTEGER,
    Role TEXT,
    Domain TEXT
);
CREATE TABLE logs (
    Log_id INTEGER PRIMARY KEY AUTOINCREMENT,
    StartTime DATETIME,
    Username TEXT,
    Prog_name TEXT,
    Remarks TEXT,
    IPAddr TEXT
);
CREATE TABLE preferences (
    name TEXT PRIMARY KEY,
    data TEXT
);
