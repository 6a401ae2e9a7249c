using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using MySql.Data.MySqlClient;

namespace Populate_Candidates {
    /// <summary>
    /// Loads parties, then ridings, then candidates, because each candidate row is resolved to
    /// database IDs through the party and riding dictionaries built in the earlier steps.
    /// </summary>
    class Program {
        const string MySQLServer = "localhost";
		const string MySQLUserid = "Updater";
		const string MySQLPassword = "YOUR_PASSWORD";
		const int MySQLPort = 3306;

        const string DatabaseName = "election_qc";

        const string candidatesFN = "candidates.txt";
        const string partiesFN = "parties.txt";
        const string ridingsFN = "ridings.txt";

        const string KEY_FORMAT = "{0}_{1}_{2}";
        const string eDate = "2022-10-03";

        static void Main(string[] args) {
            Console.WriteLine("Enter MySQL server or hit enter to use the default (localhost)");
            string MySQLServerChoice = Console.ReadLine();
            if (MySQLServerChoice.Length == 0) MySQLServerChoice = MySQLServer;

            Console.WriteLine("Enter MySQL userid or hit enter to use the default (Updater)");
            string MySQLUseridChoice = Console.ReadLine();
            if (MySQLUseridChoice.Length == 0) MySQLUseridChoice = MySQLUserid;

            Console.WriteLine("Enter MySQL password or hit enter to use the default");
            string MySQLPasswordChoice = Console.ReadLine();
            if (MySQLPasswordChoice.Length == 0) MySQLPasswordChoice = MySQLPassword;

            Int32 MySQLPortChoice = MySQLPort;
            Console.WriteLine("Enter MySQL port or hit enter to use the default (3306)");
            string MySQLPortResponse = Console.ReadLine();
            // If the port does not parse, TryParse sets MySQLPortChoice to 0, not back to the
            // default.
            if (MySQLPortResponse.Length > 0) Int32.TryParse(MySQLPortResponse, out MySQLPortChoice);

            MySqlConnectionStringBuilder MyDAL_MySqlConnectionStringBuilder = new MySqlConnectionStringBuilder();

            MyDAL_MySqlConnectionStringBuilder.Server = MySQLServerChoice;
            MyDAL_MySqlConnectionStringBuilder.UserID = MySQLUseridChoice;
            MyDAL_MySqlConnectionStringBuilder.Password = MySQLPasswordChoice;
            // A negative port entry wraps to a large value in this unchecked cast.
            MyDAL_MySqlConnectionStringBuilder.Port = (uint)MySQLPortChoice;
            MyDAL_MySqlConnectionStringBuilder.Database = DatabaseName;
            MyDAL_MySqlConnectionStringBuilder.ConnectionTimeout = 30;
            MyDAL_MySqlConnectionStringBuilder.DefaultCommandTimeout = 30;
            MyDAL_MySqlConnectionStringBuilder.CharacterSet = "utf8mb4";

            MySqlConnection conn = new MySqlConnection(MyDAL_MySqlConnectionStringBuilder.ToString());
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;

			try {
				// Open the connection
				conn.Open();
			} catch (Exception exceptionObject) {
				Console.WriteLine($"Error connecting to database. {exceptionObject.Message}. No changes have been made. Hit Enter to exit.");
				Console.ReadLine();
				return;
			}

            try {
                // Get all existing parties in the database
                Dictionary<string, int> dicParties = new Dictionary<string, int>();
                // The date here and in the other queries must match eDate, or records already
                // stored would not be found and would be inserted again.
                cmd.CommandText = "SELECT ID, prt_datafeedChar FROM elc_party WHERE prt_date='2022-10-03'";
                using (MySqlDataReader dataReader = cmd.ExecuteReader()) {
                    while (dataReader.Read()) {
                        dicParties.Add(dataReader.GetString(1), dataReader.GetInt32(0));
                    }                        
                }

                // If there are any new parties to be added, add them
                if (File.Exists(partiesFN)) {
                    String[] allLines = File.ReadAllLines(partiesFN, System.Text.Encoding.UTF8);
                    foreach (string strLine in allLines) {
                        string[] csvText = strLine.Split('\t');
                        // Only lines with exactly two fields, name then code, are used. A code
                        // already stored for this date is skipped, so rerunning the tool adds
                        // nothing twice.
                        if (csvText.Length == 2 && !dicParties.ContainsKey(csvText[1])) {
                            // These codes are flagged prt_main = 1. Every other code takes the
                            // column's default.
                            switch (csvText[1]) {
                                case "LIB":
                                case "GRN":
                                case "NPD":
                                case "CAQ":
                                case "PC":
                                case "QS":
                                case "PQ":
                                    cmd.CommandText = "INSERT INTO elc_party (prt_name_1, prt_name_2, prt_name_short_1, prt_name_short_2, prt_date, prt_datafeedChar, prt_main) VALUES (@partyName, @partyName, @partyShort, @partyShort, '2022-10-03', @partyShort, 1)";
                                    break;
                                default:
                                    cmd.CommandText = "INSERT INTO elc_party (prt_name_1, prt_name_2, prt_name_short_1, prt_name_short_2, prt_date, prt_datafeedChar) VALUES (@partyName, @partyName, @partyShort, @partyShort, '2022-10-03', @partyShort)";
                                    break;
                            }
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@partyName", csvText[0]);
                            cmd.Parameters.AddWithValue("@partyShort", csvText[1]);
                            cmd.ExecuteNonQuery();
                            // The new row's ID goes into the dictionary so that candidate lines
                            // later in this run can reference a party created just now.
                            dicParties.Add(csvText[1], (int)cmd.LastInsertedId);
                        }
                    }
                }

                // Get all the existing ridings in the database
                Dictionary<int, int> dicRidings = new Dictionary<int, int>();
                // Parameters from the last party insert are cleared so they are not sent with the
                // next query.
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT ID, rdg_datafeedID FROM elc_riding WHERE rdg_date='2022-10-03'";
                using (MySqlDataReader dataReader = cmd.ExecuteReader()) {
                    while (dataReader.Read()) {
                        dicRidings.Add(dataReader.GetInt32(1), dataReader.GetInt32(0));
                    }
                }

                // If there are any new ridings to be added, add them
                if (File.Exists(ridingsFN)) {
                    String[] allLines = File.ReadAllLines(ridingsFN, System.Text.Encoding.UTF8);
                    foreach (string strLine in allLines) {
                        string[] csvText = strLine.Split('\t');
                        if (csvText.Length == 2) {
                            Int32 ridingID = 0;
                            // A riding line with a non-numeric ID is skipped rather than stopping
                            // the run.
                            if (Int32.TryParse(csvText[0], out ridingID) && !dicRidings.ContainsKey(ridingID)) {
                                // Every new riding starts with 100 total polls and 0 reporting.
                                cmd.CommandText = $"INSERT INTO elc_riding (rdg_totalpolls, rdg_pollsreporting, rdg_ridingname_1, rdg_ridingname_2, rdg_date, rdg_datafeedID) VALUES (100, 0, @ridingName, @ridingName, '{eDate}', {ridingID})";
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@ridingName", csvText[1]);
                                cmd.ExecuteNonQuery();
                                // Also recorded so that candidates in a newly added riding resolve
                                // in the transaction below.
                                dicRidings.Add(ridingID, (int)cmd.LastInsertedId);
                            }
                        }
                    }
                }

                // Get the existing candidates in the database
                HashSet<string> hsCandidates = new HashSet<string>();
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT R.rdg_datafeedID, P.prt_datafeedChar, C.cnd_lastname FROM elc_candidates C JOIN elc_party P ON C.cnd_partyID=P.ID JOIN elc_riding R ON C.cnd_ridingID=R.ID WHERE cnd_date='2022-10-03'";
                using (MySqlDataReader dataReader = cmd.ExecuteReader()) {
                    while (dataReader.Read()) {
                        string key = string.Format(KEY_FORMAT, dataReader.GetInt32(0), dataReader.GetString(1), dataReader.GetString(2));
                        // The join can return the same riding, party and last name more than once,
                        // so duplicates are ignored rather than thrown on.
                        if (!hsCandidates.Contains(key)) hsCandidates.Add(key);
                    }
                }

                // Start a transaction
                using (MySqlTransaction myTrans = conn.BeginTransaction()) {

                    if (File.Exists(candidatesFN)) {
                        String[] allLines = File.ReadAllLines(candidatesFN, System.Text.Encoding.UTF8);
					    // currRidingID and currDBID carry over between lines: a candidate row with
					    // an empty first column belongs to the most recent riding given above it.
					    int currRidingID = 0;
					    int currDBID = 0;
					    foreach (string strLine in allLines) {
						    string[] csvText = strLine.Split('\t');
						    // Lines without exactly five tab-separated fields, such as blanks or
						    // headers, are skipped silently instead of failing the run.
						    if (csvText.Length != 5) continue;
						    if (csvText[0].Length > 0) {
							    // A riding ID is given
							    if (!Int32.TryParse(csvText[0].Trim(), out currRidingID)) {
								    // Error during execution
								    Console.WriteLine($"Error during execution. No changes have been made. Hit Enter to exit.");
								    Console.ReadLine();
								    // Returning inside the using block disposes the transaction
								    // without Commit, so candidate inserts made so far are rolled
								    // back. Parties and ridings were inserted outside the
								    // transaction and stay.
								    return;
							    }

							    // A riding ID that is neither in the database nor in ridings.txt
							    // aborts the whole candidate load.
							    if (!dicRidings.TryGetValue(currRidingID, out currDBID)) {
								    // Error during execution
								    Console.WriteLine($"Error during execution. No changes have been made. Hit Enter to exit.");
								    Console.ReadLine();
								    return;
							    }
						    }

						    string sFirstName = csvText[1].Trim();
						    string sLastName = csvText[2].Trim();
						    string sParty = csvText[3].Trim();
						    // Only an exact "O" in the fifth column marks an incumbent. Anything
						    // else, including an empty field, counts as not incumbent.
						    Boolean isIncumbent = csvText[4].Trim() == "O";
                            int currPartyDBID = 0;

                            // The party code must match a prt_datafeedChar exactly after trimming.
                            // Party codes read from parties.txt are not trimmed.
                            if (!dicParties.TryGetValue(sParty, out currPartyDBID)) {
							    // Error during execution
							    Console.WriteLine($"Error during execution. No changes have been made. Hit Enter to exit.");
							    Console.ReadLine();
							    return;
						    }

                            // Check if the database already has this entry
                            string candKey = string.Format(KEY_FORMAT, currRidingID, sParty, sLastName);
                            if (!hsCandidates.Contains(candKey)) {
                                // Insert
                                cmd.CommandText = $"INSERT INTO elc_candidates (cnd_lastname, cnd_firstname, cnd_partyID, cnd_ridingID, cnd_date, cnd_incumbent) VALUES (@lastName, @firstName, {currPartyDBID}, {currDBID}, '{eDate}', {(isIncumbent ? 1 : 0)})";
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@lastName", sLastName);
                                cmd.Parameters.AddWithValue("@firstName", sFirstName);
                                cmd.ExecuteNonQuery();
                                hsCandidates.Add(candKey);
                            }
                        }
                    }

                    // Commit the transaction
                    myTrans.Commit();
                }

            } catch (Exception exceptionObject) {
				Console.WriteLine($"Error during execution. {exceptionObject.Message}. No changes have been made. Hit Enter to exit.");
				Console.ReadLine();
				return;
			}

            // Only reached on success. The error paths return without closing the connection.
            conn.Close();

            Console.WriteLine("Success! Hit Enter to exit.");
            Console.ReadLine();
        }
    }
}
