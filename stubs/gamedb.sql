-- Stand-in for the game's database (game/Media/DB/gamedb.slt): a few tracks and cars, which the
-- career stand-in reads. start.sh builds gamedb.slt from this file with Python's sqlite3.
CREATE TABLE tracks (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE cars (id INTEGER PRIMARY KEY, name TEXT NOT NULL, class TEXT NOT NULL);
INSERT INTO tracks (name) VALUES ('Harbour Circuit'), ('Hill Loop'), ('Coast Road'), ('Test Oval'),
    ('Airfield Sprint'), ('Old Town'), ('Forest Ring'), ('Night Speedway');
INSERT INTO cars (name, class) VALUES ('Hatch 1.6', 'D'), ('Roadster 1.8', 'D'), ('Coupe 2.0', 'C'),
    ('Saloon 2.5', 'C'), ('Sports GT', 'B'), ('Muscle V8', 'B'), ('Super GT', 'A'), ('Hyper V12', 'A'),
    ('Prototype LMP', 'R'), ('GT1 Racer', 'R');
