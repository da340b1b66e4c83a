/*
 * Console front end for structure learning. It takes one data-file path and loads it into Data
 * with ";" as delimiter and Progress as the callback. It then reads commands until "q", "q()" or
 * end of input. Each command names an algorithm (AIC, BIC, PC or M), with an optional count of
 * random starting structures for AIC and BIC. Searches run on every processor and report through
 * Progress; M hands modelling to Data over the console. Any exception escaping this flow ends the
 * program after printing its message and stack trace.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;

namespace SL
{
	class MainClass
	{
		static string filename;
		static ScoreFunctionType scoreFunctionType;
		/// <summary>
		/// Reset to 0 before each command and set from the second token only for AIC or BIC.
		/// </summary>
		static int randomStructures;

		public MainClass ()
		{
		}

		/// <summary>
		/// Last count passed to Progress. Main sets it back to -1 before each search, so that
		/// search's first report prints a full status line rather than a dot.
		/// </summary>
		private static int structuresCalculatedLast = -1;

		public static void PrintHeader ()
		{
			Console.WriteLine ("SL version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
			Console.WriteLine ("by Jane Doe, jane.doe@university.example");
			Console.WriteLine ();
		}

		public static void PrintStartHelp ()
		{
			PrintHeader ();
			
			Console.WriteLine ("Usage:");
			Console.WriteLine ("mono SL.exe [path to data file]");
			Console.WriteLine ("Example:");
			Console.WriteLine ("mono SL.exe data.txt");
			Console.WriteLine ();
			Console.WriteLine ("Delimiters used: [space] [tab] ;");
			Console.WriteLine ();
			Console.WriteLine ("Assuming header consisting of state names and meta tags");
			Console.WriteLine ("is on first line and the rest of the lines is data.");
			Console.WriteLine ();
			Console.WriteLine ("Header meta-tags:");
			Console.WriteLine ("! means ignore column");
			Console.WriteLine ("# is the count (default is 1) (one column max)");
			Console.WriteLine ("@ indicates a factor column (one column max)");
			Console.WriteLine ();
			Console.WriteLine ("Only distrete data is supported. Use integers as values only.");
			Console.WriteLine ("This means that if your data is no/yes, please use 0/1 instead.");
			Console.WriteLine ();
			Console.WriteLine ("If a state name or factors starts and ends with \", these \" will be removed.");
			Console.WriteLine ("Please remember that [space] is a separator, so even though state names or");
			Console.WriteLine ("factor names are surrounded with \" they cannot contain spaces.");
			Console.WriteLine ("This is of course a bug, and will be fixed ASAP.");
			Console.WriteLine ();
			Console.WriteLine ("Example data file:");
			Console.WriteLine ("@ X1 X2 #");
			Console.WriteLine ("\"Type_1\" 1 1 6");
			Console.WriteLine ("\"Type_1\" 1 0 2");
			Console.WriteLine ("\"Type_1\" 0 0 2");
			Console.WriteLine ("\"Type_2\" 1 1 6");
			Console.WriteLine ("\"Type_2\" 1 0 2");
			Console.WriteLine ("\"Type_2\" 0 0 2");
		}

		public static void PrintUseHelp ()
		{
			PrintHeader ();
			
			Console.WriteLine ("Write help to get help and q or q() to quit.");
		}

		public static void PrintHelp ()
		{
			Console.WriteLine ("Available structure learning algorithms are AIC, BIC, PC, and M (for manually modelling).");
			Console.WriteLine ("(AIC and BIC takes an optional parameter indicating number of random starting structures.)");
			Console.WriteLine ();
			
			Console.WriteLine ("Examples of valid commands:");
			Console.WriteLine ("AIC");
			Console.WriteLine ("BIC");
			Console.WriteLine ("AIC 3");
			Console.WriteLine ("BIC 3");
			Console.WriteLine ("PC");
			Console.WriteLine ("M");
			Console.WriteLine ();
			
			Console.WriteLine ("A valid file containing edges looks like this:");
			Console.WriteLine ("X1: X2, X3");
			Console.WriteLine ("X2: X3");
			Console.WriteLine ("It creates the edges X1 --> X2, X1 --> X3, and X2 --> X3.");
		}
		
		/// <summary>
		/// Prints a dot while the count is unchanged, otherwise a new status line. For example,
		/// calls (2,10), (2,10), (3,10) give "2 out of 10...", then ".", then a line for 3.
		/// </summary>
		public static void Progress (int structuresCalculated, int structuresInTotal)
		{
			if (structuresCalculated == structuresCalculatedLast) {
				Console.Write (".");
			} else {
				Console.WriteLine ();
				Console.Write ("{0} out of {1} structures calculated so far. Working.", structuresCalculated, structuresInTotal);
				structuresCalculatedLast = structuresCalculated;
			}
		}

		public static void Main (string[] args)
		{
		 	try {
				
				// A null or wrong-length argument array shows the start help, a missing file only
				// an error, and in both cases Main returns without reading commands.
				if (args == null)
				{
					PrintStartHelp ();
				}
				else if (args.Length != 1)
				{
					PrintStartHelp ();
				}
				else if (!File.Exists(args[0]))
				{
					Console.WriteLine ("Could not find file \"{0}\"", args[0]);	
				}
				else
				{
					PrintUseHelp ();
					
					filename = args [0];
					
					Data data = new Data (filename, ";", new ProgressDetailedDelegate (Progress));
		
					string line;
					do {
						Console.Write ("> ");
						
						line = Console.ReadLine ();

						// ReadLine returns null at end of input, for example redirected input
						// running out, which ends the session.
						if (line == null)
						{
							break;
						}
						
						// Only keep the ASCII characters to avoid linux junk
						line = Regex.Replace (line, @"[^ -~]", "");

						// Checked after stripping, so control characters typed around "q" still
						// quit.
						if ((line == "q") || (line == "q()"))
						{
							break;
						}
						
						if (line == "help")
						{
							PrintHelp ();
						}
						else
						{
							// Splitting on single spaces without removing empty entries means a
							// leading space leaves act[0] empty. "AIC  3" gives three tokens, so
							// its count is ignored by the length-2 test below.
							string[] act = line.Split (new string[] {" "}, StringSplitOptions.None);
		
							if (act[0].Length == 0)
							{
								Console.WriteLine ("Please enter a command");
								continue;
							}
		
							if (act[0] == "AIC")
							{
								scoreFunctionType = ScoreFunctionType.AIC;
							}
							else if (act[0] == "BIC")
							{
								scoreFunctionType = ScoreFunctionType.BIC;
							}
							else if (act[0] == "PC")
							{
								scoreFunctionType = ScoreFunctionType.PC;
							}
							else if (act[0] == "M")
							{
								scoreFunctionType = ScoreFunctionType.Manual;
							}
							else
							{
								Console.WriteLine ("Unknown algorithm \"{0}\".", act[0]);
								continue;								
							}
							
							randomStructures = 0;
							
							// A second token after PC or M is ignored, and so is any third token.
							if (act.Length == 2)
							{
								if ((scoreFunctionType == ScoreFunctionType.AIC) || (scoreFunctionType == ScoreFunctionType.BIC))
								{
									// A failed parse skips the command, so the zero TryParse
									// leaves behind is never used.
									if (!int.TryParse (act[1], out randomStructures))
									{
										Console.WriteLine ("The specified number of random structures \"{0}\" is not an integer", act[1]);
										continue;
									}
									
									if (randomStructures < 0)
									{
										Console.WriteLine("The specified number of random structures must be >= 0, and {0} is not", randomStructures);
										continue;
									}
								}
							}
							
							if ((scoreFunctionType == ScoreFunctionType.AIC) || (scoreFunctionType == ScoreFunctionType.BIC) || (scoreFunctionType == ScoreFunctionType.PC))
							{
								Console.WriteLine ("Starting...");
								
								structuresCalculatedLast = -1;
								
								// Runs the search on Environment.ProcessorCount workers.
								// ProgressDone is called only once the search returns.
								data.SearchForStructure (scoreFunctionType, Environment.ProcessorCount, randomStructures);
								
								data.ProgressDone ();
								
								Console.WriteLine ();
								Console.WriteLine ();
								Console.WriteLine ("DONE!");								
							}
							else if (scoreFunctionType == ScoreFunctionType.Manual)
							{
								// Manual modelling writes its prompts and results to standard
								// output.
								data.CreateStructureManually (Console.Out);
							}
						}
					} while (line != "q" && line != "q()");
				}
				
			} catch (Exception ex) {
				// The handler is outside the command loop, so one failing command ends the whole
				// session rather than returning to the prompt.
				Console.WriteLine ();
				Console.WriteLine ("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
				Console.WriteLine ("An error occured: " + ex.Message);
				Console.WriteLine ("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
				Console.WriteLine ();
				Console.WriteLine ("Full stack trace:");
				Console.WriteLine (ex.ToString ());

			}
		}
	}
}
