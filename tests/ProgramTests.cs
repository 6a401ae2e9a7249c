/*
 * End-to-end tests that start the built Populate_Candidates program as a child dotnet process.
 * Each test gives the program tab-separated party, riding and candidate files and its prompt
 * answers, then checks the MySQL tables it fills. Run stages the input files in a temporary folder
 * and returns what the program printed, while Query reads rows back as pipe-joined strings.
 * Several facts run the program twice over the same files to show that rows are not stored twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;
using Xunit;

namespace Populate_Candidates.Tests {
    /// <summary>
    /// Runs the built program as its users do, in a new folder holding the input files, with the
    /// prompt answers written to its standard input, then reads the tables. The tests share one
    /// database, so they stay in this one class, which xunit runs one test at a time, and each
    /// starts with empty tables.
    /// </summary>
    public class ProgramTests {
        // The Updater account's password, chosen and exported by .ci/run.
        static readonly string Password = Environment.GetEnvironmentVariable("UPDATER_PASSWORD") ?? "";
        // Enter for the server, user and port defaults; only the password is typed.
        static readonly string Defaults = $"\n\n{Password}\n\n";

        /// <summary>
        /// Parties are name-then-code lines and ridings are number-then-name lines; these are the
        /// lookups the candidate lines refer to.
        /// </summary>
        const string Parties = "Coalition Avenir Québec\tCAQ\nParti X\tPX\n";
        const string Ridings = "101\tAbitibi-Est\n102\tAbitibi-Ouest\n";

        /// <summary>
        /// xunit builds a new instance for every test, so this clears the tables before each one.
        /// Candidates go first because their rows hold party and riding IDs.
        /// </summary>
        public ProgramTests() {
            Query("DELETE FROM elc_candidates; DELETE FROM elc_party; DELETE FROM elc_riding");
        }

        static string Run(string answers, string parties, string ridings, string candidates) {
            // A fresh folder for each run, so the program finds only these three files in its
            // working directory.
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "parties.txt"), parties);
            File.WriteAllText(Path.Combine(dir, "ridings.txt"), ridings);
            File.WriteAllText(Path.Combine(dir, "candidates.txt"), candidates);
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Populate_Candidates.dll")}\"") {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo)) {
                // Closing input after the answers means any further prompt, such as the final
                // Enter, reads end-of-input instead of waiting forever.
                process.StandardInput.Write(answers);
                process.StandardInput.Close();
                // The output is read to the end before WaitForExit, so the child cannot stall on a
                // full output pipe while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Directory.Delete(dir, true);
                return output;
            }
        }

        // Each row as its columns joined by '|'.
        static List<string> Query(string sql) {
            List<string> rows = new List<string>();
            // This is the same Updater account and password that the program is told to use.
            using (MySqlConnection conn = new MySqlConnection($"Server=localhost;Port=3306;Database=election_qc;User ID=Updater;Password={Password}")) {
                conn.Open();
                using (MySqlDataReader dataReader = new MySqlCommand(sql, conn).ExecuteReader()) {
                    while (dataReader.Read()) {
                        string[] columns = new string[dataReader.FieldCount];
                        // Every value becomes text, so a flag compares as "1" or "0"; dates are
                        // cast to CHAR in the SQL to get "2022-10-03".
                        for (int i = 0; i < columns.Length; i++) columns[i] = Convert.ToString(dataReader.GetValue(i));
                        rows.Add(string.Join("|", columns));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The joins map stored IDs back to riding numbers and party codes, so expected rows read
        /// like the input. ORDER BY C.ID keeps insertion order.
        /// </summary>
        const string StoredCandidates = "SELECT R.rdg_datafeedID, P.prt_datafeedChar, C.cnd_lastname, C.cnd_firstname, C.cnd_incumbent, CAST(C.cnd_date AS CHAR) FROM elc_candidates C JOIN elc_party P ON C.cnd_partyID=P.ID JOIN elc_riding R ON C.cnd_ridingID=R.ID ORDER BY C.ID";

        [Fact]
        public void Connecting_TypedAnswersLoadTheFiles() {
            // Answers are typed in prompt order: server, user, password, port. The flag "O" is
            // expected to be stored as 1.
            string output = Run($"localhost\nUpdater\n{Password}\n3306\n", Parties, Ridings, "101\tJean\tTremblay\tCAQ\tO\n");

            Assert.Contains("Success! Hit Enter to exit.", output);
            Assert.Equal(new[] { "101|CAQ|Tremblay|Jean|1|2022-10-03" }, Query(StoredCandidates));
        }

        [Fact]
        public void Connecting_WrongPasswordStoresNothing() {
            // Blank lines take the defaults and only the password is wrong, so none of the three
            // tables may gain a row.
            string output = Run("\n\nwrong-password\n\n", Parties, Ridings, "101\tJean\tTremblay\tCAQ\tO\n");

            Assert.Contains("Error connecting to database", output);
            Assert.Empty(Query("SELECT ID FROM elc_party UNION ALL SELECT ID FROM elc_riding UNION ALL SELECT ID FROM elc_candidates"));
        }

        [Fact]
        public void Parties_StoredOnceWithMainFlag() {
            // A line with no tab and a line with three fields are expected to be skipped.
            string parties = Parties + "No code here\nToo\tmany\tfields\n";
            for (int run = 0; run < 2; run++) Assert.Contains("Success!", Run(Defaults, parties, "", ""));

            Assert.Equal(new[] {
                "Coalition Avenir Québec|Coalition Avenir Québec|CAQ|CAQ|2022-10-03|CAQ|1",
                "Parti X|Parti X|PX|PX|2022-10-03|PX|0"
            }, Query("SELECT prt_name_1, prt_name_2, prt_name_short_1, prt_name_short_2, CAST(prt_date AS CHAR), prt_datafeedChar, prt_main FROM elc_party ORDER BY ID"));
        }

        [Fact]
        public void Ridings_StoredOnceWithPollCounts() {
            // "ABC" is not a number, so only riding 101 is kept; it gets 100 total polls and 0
            // reporting.
            string ridings = "101\tAbitibi-Est\nABC\tNowhere\n";
            for (int run = 0; run < 2; run++) Assert.Contains("Success!", Run(Defaults, "", ridings, ""));

            Assert.Equal(new[] { "100|0|Abitibi-Est|Abitibi-Est|2022-10-03|101" },
                Query("SELECT rdg_totalpolls, rdg_pollsreporting, rdg_ridingname_1, rdg_ridingname_2, CAST(rdg_date AS CHAR), rdg_datafeedID FROM elc_riding"));
        }

        [Fact]
        public void Candidates_ResolvedToPartyAndRidingOnce() {
            // The second line takes riding 101 from the line above, and its party code is padded.
            string candidates = "101\tJean\tTremblay\tCAQ\tO\n\tMarie\tGagnon\t PX \to\n102\tLuc\tRoy\tCAQ\t\n";
            // The lowercase "o" and the empty flag both give 0, and " PX " has to be trimmed to
            // match the party code.
            for (int run = 0; run < 2; run++) Assert.Contains("Success!", Run(Defaults, Parties, Ridings, candidates));

            Assert.Equal(new[] {
                "101|CAQ|Tremblay|Jean|1|2022-10-03",
                "101|PX|Gagnon|Marie|0|2022-10-03",
                "102|CAQ|Roy|Luc|0|2022-10-03"
            }, Query(StoredCandidates));
        }

        /// <summary>
        /// Cases: a letter O inside the riding number, a riding not in the file, and a party code
        /// not in the file.
        /// </summary>
        [Theory]
        [InlineData("1O1\tLuc\tRoy\tCAQ\t")]
        [InlineData("999\tLuc\tRoy\tCAQ\t")]
        [InlineData("101\tLuc\tRoy\tXYZ\t")]
        public void Candidates_BadLineStoresNoneOfTheRun(string badLine) {
            // A valid line comes before the bad one, so an empty candidates table shows it was
            // undone too, while parties and ridings from the same run stay.
            string output = Run(Defaults, Parties, Ridings, "101\tJean\tTremblay\tCAQ\tO\n" + badLine + "\n");

            Assert.Contains("Error during execution", output);
            Assert.Empty(Query("SELECT ID FROM elc_candidates"));
            Assert.Equal(2, Query("SELECT ID FROM elc_party").Count);
            Assert.Equal(2, Query("SELECT ID FROM elc_riding").Count);
        }
    }
}
