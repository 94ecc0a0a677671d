// Stand-in of the game's executable: loads each mod under the folder given (default: this one), starts a game, then
// runs each line of standard input as a console command until the input ends.
ModManager.LoadMods(args.Length > 0 ? args[0] : ".");
GameManager.Instance.StartGame();
for (string line; (line = System.Console.ReadLine()) != null;) SdtdConsole.Instance.ExecuteSync(line, null);
