// Stand-in for PelsaRo-Updater.exe, the product's separate updater program, which can't be had
// here. The desktop only reads its file version (1.0.0) to decide whether the updater needs an
// update; run, it just says what it is.
System.Console.WriteLine("PelsaRo-Updater stand-in 1.0.0");
