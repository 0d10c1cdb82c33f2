/*
 * Runs the game bootstrap with the command-line arguments and exits with its code.
 */
using Alsanor.Launcher;

return await GameBootstrap.RunAsync(args);
