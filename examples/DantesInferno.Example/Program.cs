/*
 * Runs one command-line verb against the library's checking, DLC and version code and prints what
 * comes back. Main first checks the argument count for the verb, then dispatches to IsoChecker,
 * DlcInstaller or SemanticVersion. The process exits with 0 on success, 1 when the library reports
 * a problem, and 2 for a usage error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DantesInferno.Example
{
    // Calls the library's jobs the way the installer does and prints what each gives back.
    public static class Program
    {
        const string Usage = @"usage: DantesInferno.Example VERB ARGS
  check ISO                   check a disc image before extraction
  verify ISO GAMEDIR          check, then verify an extraction against it
  release GAMEDIR             name the release of an extracted game
  dlc-list DRIVE              list the DLC on a dashboard drive
  dlc-install DRIVE INPUT...  install DLC from packages, folders and archives
  version CURRENT LATEST      compare two release versions";

        public static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            // The counts include the verb itself, so "check x.iso" needs a length of 2. An unknown
            // or missing verb gets int.MaxValue, which no argument array can reach, so it always
            // prints the usage.
            int needed = verb == "check" || verb == "release" || verb == "dlc-list" ? 2
                : verb == "verify" || verb == "dlc-install" || verb == "version" ? 3 : int.MaxValue;
            if (args.Length < needed)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            switch (verb)
            {
                case "check":
                    IsoChecker.IsoCheckResult check = IsoChecker.Check(args[1]);
                    check.Report.ForEach(Console.WriteLine);
                    Console.WriteLine(check.CanExtract ? "Can be extracted." : "Cannot be extracted.");
                    return check.CanExtract ? 0 : 1;

                case "verify":
                    // VerifyExtracted compares the folder with the check's file list, so an image
                    // that fails the check stops here before the folder is looked at.
                    IsoChecker.IsoCheckResult checkFirst = IsoChecker.Check(args[1]);
                    if (!checkFirst.CanExtract)
                    {
                        Console.WriteLine(checkFirst.Problem);
                        return 1;
                    }
                    List<string> problems = IsoChecker.VerifyExtracted(checkFirst, args[2]);
                    problems.ForEach(Console.WriteLine);
                    // An empty list means every file matched; otherwise the count is printed after
                    // the listed problems.
                    Console.WriteLine(problems.Count == 0 ? "All the files are complete." : problems.Count + " problem(s).");
                    return problems.Count == 0 ? 0 : 1;

                case "release":
                    string release = IsoChecker.InstalledRelease(args[1]);
                    // InstalledRelease gives null when nothing can be read, and only that case
                    // exits with 1.
                    Console.WriteLine(release ?? "No release could be read.");
                    return release != null ? 0 : 1;

                case "dlc-list":
                    foreach (DlcPackage package in DlcInstaller.ListInstalled(args[1]))
                    {
                        Console.WriteLine(package.DisplayName + "  " + package.ContentId + "  " + package.Path);
                    }
                    return 0;

                case "dlc-install":
                    Console.WriteLine("Destination: " + DlcInstaller.PackageFolder(args[1]));
                    // Every argument after the drive is an input, so several packages, folders and
                    // archives can be installed in one run.
                    DlcInstallResult result = DlcInstaller.Install(args.Skip(2), args[1]);
                    Print("Installed", result.Installed);
                    Print("Already installed", result.AlreadyInstalled);
                    Print("Skipped", result.Skipped);
                    Print("Errors", result.Errors);
                    Console.WriteLine("Unknown files: " + result.UnknownFiles);
                    // Only errors fail the run; skipped packages and unknown files still exit with
                    // 0.
                    return result.Errors.Count == 0 ? 0 : 1;

                // The count check above lets only the six known verbs through, so this branch
                // handles just "version".
                default:
                    SemanticVersion current = SemanticVersion.Parse(args[1]);
                    SemanticVersion latest = SemanticVersion.Parse(args[2]);
                    Console.WriteLine("Current: " + current + ", latest: " + latest);
                    // The comparison uses SemanticVersion's > operator, so an equal or older
                    // latest version reads as up to date.
                    Console.WriteLine(latest > current ? "An update is available." : "Up to date.");
                    return 0;
            }
        }

        /// <summary>
        /// Prints the count with the title, then each line indented by two spaces.
        /// </summary>
        static void Print(string title, List<string> lines)
        {
            Console.WriteLine(title + ": " + lines.Count);
            lines.ForEach(line => Console.WriteLine("  " + line));
        }
    }
}
