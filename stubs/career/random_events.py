#!/usr/bin/env python3
"""Stand-in for the launcher's career generator (career/random_events.py). The real one writes the
game's career files; this one picks a set of events from the game database (seeded by --seed and
--rotation), writes them as <Id>_pri_73.zip into the --install folder and <Id>Rotation.txt beside
it. On failure it exits non-zero with the reason as the last line of stderr."""
import argparse, os, random, shutil, sqlite3, sys, zipfile


def main():
    a = argparse.ArgumentParser()
    a.add_argument("gamedb")
    a.add_argument("string_tables")
    a.add_argument("build")
    a.add_argument("--rotation", type=int, default=0)
    a.add_argument("--seed", type=int, default=0)
    a.add_argument("--mode", choices=["random", "roguelike"], default="random")
    a.add_argument("--install", required=True)
    args = a.parse_args()
    if not os.path.isfile(args.gamedb):
        sys.exit("no game database at " + args.gamedb)
    mod_id = os.path.basename(os.path.dirname(os.path.dirname(os.path.abspath(args.install))))
    rng = random.Random(args.seed * 1000 + args.rotation)
    db = sqlite3.connect("file:" + args.gamedb + "?mode=ro", uri=True)
    classes = [c for (c,) in db.execute("SELECT DISTINCT class FROM cars ORDER BY class")]
    tracks = [t for (t,) in db.execute("SELECT name FROM tracks ORDER BY id")]
    if not classes or not tracks:
        sys.exit("the game database has no tracks or cars")
    lines = ["mode=" + args.mode, "rotation=%d" % args.rotation, "seed=%d" % args.seed]
    fixed = rng.choice(classes)
    for n in range(1, 7):
        # Rogue Mode keeps one class for the whole set; Random Events draws one per event.
        car_class = fixed if args.mode == "roguelike" else rng.choice(classes)
        cars = [c for (c,) in db.execute("SELECT name FROM cars WHERE class = ? ORDER BY id", (car_class,))]
        lines.append("event%d=%s|class %s|%s|%d laps" % (n, rng.choice(tracks), car_class, rng.choice(cars), rng.randint(2, 6)))
    os.makedirs(args.build, exist_ok=True)
    built = os.path.join(args.build, mod_id + "_pri_73.zip")
    with zipfile.ZipFile(built, "w") as z:
        z.writestr("career/events.txt", "\n".join(lines) + "\n")
    os.makedirs(args.install, exist_ok=True)
    shutil.copyfile(built, os.path.join(args.install, mod_id + "_pri_73.zip"))
    with open(os.path.join(args.install, mod_id + "Rotation.txt"), "w") as f:
        f.write("%d\n" % args.rotation)
    print("built %s set %d" % (mod_id, args.rotation))


if __name__ == "__main__":
    main()
