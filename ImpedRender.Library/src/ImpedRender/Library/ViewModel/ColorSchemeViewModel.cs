/*
 * Pairs a ColorScheme with a display name, loading schemes from JSON files and using each file's
 * name without extension as the name. LoadFromDirectory reads only top-level .json files and sorts
 * them by name, ignoring case. An exception while reading or parsing any one file ends the whole
 * load. CreateCopy keeps the name and asks the scheme for a copy with new minimum and maximum
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ImpedRender.Library.ViewModel
{
    public class ColorSchemeViewModel
    {
        public ColorSchemeViewModel(string name, ColorScheme scheme)
        {
            Name = name;
            Scheme = scheme;
        }

        public ColorSchemeViewModel CreateCopy(float newMin, float newMax)
        {
            return new ColorSchemeViewModel(this.Name, this.Scheme.CreateCopy(newMin, newMax));
        }

        public static ColorSchemeViewModel LoadFromFile(string filePath)
        {
            string name = Path.GetFileNameWithoutExtension(filePath);
            ColorScheme scheme = ColorScheme.LoadFromJSON(File.ReadAllText(filePath));
            return new ColorSchemeViewModel(name, scheme);
        }

        public static ColorSchemeViewModel[] LoadFromDirectory(string directoryPath)
        {
            List<ColorSchemeViewModel> schemeVMs = new List<ColorSchemeViewModel>();
            string[] filePaths = Directory.GetFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly);
            foreach (string filePath in filePaths)
            {
                schemeVMs.Add(ColorSchemeViewModel.LoadFromFile(filePath));
            }
            schemeVMs.Sort((x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name));
            return schemeVMs.ToArray();
        }

        public string Name { get; }

        public ColorScheme Scheme { get; }
    }
}
