using System;
using System.IO;
using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// 文件路径。There is no conversion from string: it would turn "text" + url into a path join.
    /// </summary>
    public class FileURL
    {
        private const string _characters = "abcdefghijklmnopqrstuvwxyz0123456789";

        private static readonly System.Random _random = new System.Random();

        private string _path;

        /// <summary>
        /// A new path in the app's cache folder, named by length random characters.
        /// </summary>
        public FileURL(int length)
        {
            var name = new char[length];
            for (int index = 0; index < length; index++)
                name[index] = _characters[_random.Next(_characters.Length)];
            _path = Path.Combine(Application.temporaryCachePath, new string(name));
        }

        public FileURL(string path)
        {
            _path = path;
        }

        public string absoluteString
        {
            get { return _path; }
        }

        public void appendFileExtension(string extension)
        {
            _path = _path + "." + extension;
        }

        public static FileURL operator +(FileURL url, string name)
        {
            return new FileURL(Path.Combine(url._path, name));
        }

        public static implicit operator string(FileURL url)
        {
            return url._path;
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
