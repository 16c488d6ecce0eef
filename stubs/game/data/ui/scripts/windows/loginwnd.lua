-- Stand-in for the game's login window script: only the built-in server table that the
-- launcher's preset, PvP flags and version tag edit.
lw = lw or {}

lw.defaultServers =
{
	{ name = "localhost", address = "localhost" },
	{ name = "server", address = "" },
}
