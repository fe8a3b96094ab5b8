CREATE TABLE Redirects (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    url TEXT NOT NULL,
    requestorLogin TEXT NOT NULL,
    active TEXT NOT NULL,
    created TEXT NOT NULL
);
