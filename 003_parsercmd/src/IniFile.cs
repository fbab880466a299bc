using System;
using System.IO;

namespace parsercmd
{
    /// <summary>
    /// Classe permettant de gerer un fichier .ini 
    /// </summary>
    public static class IniFile
    {
        /// <summary>
        /// Retourne la valeur associé à une clef
        /// </summary>
        /// <remarks>name = value</remarks>
        /// <param name="file">fichier .ini</param>
        /// <param name="name">nom de la clef</param>
        /// <returns>retourne une chaine de caractere</returns>
        public static string ReadValueFromFile(string file, string name)
        {
            // Stays empty when the file is missing, no line matches, or a matching line has no
            // "=".
            string value = "";
            string sLine; //variable temporaire pour la lecture d'une ligne du fichier 
            if (File.Exists(file)) //Vérifie si le fichier existe
            {
                using (StreamReader sr = new StreamReader(file)) //lit les données du fichier
                {
                    while ((sLine = sr.ReadLine()) != null) //lit chaque ligne du fichier
                    {
                        // Matching is a case-insensitive substring search, so the key may sit
                        // anywhere in the line and the first line containing it wins.
                        int i = sLine.ToLower().IndexOf(name.ToLower());
                        if (i != -1) //la clef est trouvé
                        {
                            // The "=" is searched from the key's position, so an "=" before the
                            // key is ignored.
                            int j = sLine.IndexOf("=", i);
                            if (j != -1)
                            {
                                value = sLine.Substring(j + 1).Trim(); //Retourne toute la valeur de la clef
                                break;
                            }
                        }
                    }
                }
            }
            return value;
        }

        public static bool SaveValuesToFile(string file, string lines)
        {
            bool result = false;
            try
            {
                // Passing false overwrites the whole file, so every setting must be in lines.
                using (StreamWriter sw = new StreamWriter(file, false))
                {
                    sw.WriteLine(lines);
                    sw.Close();
                }
                result = true;
            }
            catch { }

            return result;
        }

        public static string ReadValueFromString(string line, string name)
        {
            string value = "";
            int i = line.ToLower().IndexOf(name.ToLower());
            if (i != -1) //la clef est trouvé
            {
                int j = line.IndexOf("=", i);
                if (j != -1)
                {
                    // The value ends at the next newline after "=", or at the end of the string
                    // when none follows.
                    i = line.IndexOf("\n", j);
                    if (i != -1)
                        value = line.Substring(j + 1, i-j).Trim(); //Retourne toute la valeur de la clef
                    else
                        value = line.Substring(j + 1).Trim(); //Retourne toute la valeur de la clef
                }
            }

            return value;
        }

    }
}
