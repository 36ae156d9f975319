/*
 * Manages a cache folder of three files: a metadata text file, a binary source file that records
 * are appended to, and an offset file that holds each record's byte length on its own line. The
 * parameterless constructor creates a folder at a path built by FileURL(32) for writing. The path
 * constructor reopens an existing folder and throws unless all three files are present. write
 * appends a record's bytes and its length together, so the n-th offset line sizes the n-th record.
 * readNext replays records in that order, and its streams stay open until close or Dispose.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace BIMUnity
{
    public sealed class BIMFileManager : IDisposable
    {
        public const string metaFile = "MetaData.txt";
        public const string sourceFile = "source.txt";
        public const string offsetFile = "sourceOffset.txt";

        private FileURL _workPath;
        /// <summary>
        /// Raised by write for every record written and by readNext(int) for every record read, so
        /// it counts progress in whichever direction the instance is used.
        /// </summary>
        private int _currentWrittenCount = 0;
        private bool _fromDisk = false;
        private BinaryWriter _binWriter = null;
        private StreamWriter _textWriter = null;
        private BinaryReader _binReader = null;
        private StreamReader _textReader = null;

        public BIMFileManager()
        {
            _workPath = new FileURL(32);
            Directory.CreateDirectory(_workPath);

            Debug.Log("Work path: " + _workPath);

            _fromDisk = false;
        }

        public BIMFileManager(FileURL path)
        {
            _workPath = path;

            if (!File.Exists(metaPath) ||
                !File.Exists(sourcePath) ||
                !File.Exists(offsetPath))
            {
                throw new Exception("BIMFileManager: Cache file not exist: " + _workPath);
            }

            _fromDisk = true;

            Debug.Log("Work path: " + _workPath);
        }

        public FileURL workPath
        {
            get { return _workPath; }
        }

        public FileURL metaPath
        {
            get { return _workPath + metaFile; }
        }

        public FileURL sourcePath
        {
            get { return _workPath + sourceFile; }
        }

        public FileURL offsetPath
        {
            get { return _workPath + offsetFile; }
        }

        public int currentWrittenCount
        {
            get { return _currentWrittenCount; }
        }

        public bool fromDisk
        {
            get { return _fromDisk; }
        }

        /// <summary>
        /// Same three-file check as the path constructor, but returns false instead of throwing, so
        /// a folder can be tested before one is constructed.
        /// </summary>
        public static bool workPathValid(FileURL path)
        {
            return (File.Exists(path + metaFile) &&
                    File.Exists(path + sourceFile) &&
                    File.Exists(path + offsetFile));
        }

        public void writeMetaData(string metaData)
        {
            // StreamWriter opened from a path overwrites any existing metadata, unlike the
            // appending streams used by write.
            using (StreamWriter writer = new StreamWriter(metaPath))
            {
                writer.Write(metaData);
                writer.Flush();
                writer.Close();
            }
        }

        public BIMMetaData readMetaData()
        {
            if (!File.Exists(metaPath))
            {
                throw new Exception("File not exist at path " + metaPath);
            }

            using (StreamReader reader = new StreamReader(metaPath))
            {
                String str = reader.ReadToEnd();
                reader.Close();

                return new BIMMetaData(str);
            }
        }

        public long[] readOffset()
        {
            if (!File.Exists(offsetPath))
            {
                throw new Exception("File not exist at path " + offsetPath);
            }

            using (StreamReader reader = new StreamReader(offsetPath))
            {
                List<long> offset_list = new List<long>();

                while (true)
                {
                    String str = reader.ReadLine();
                    if (!String.IsNullOrEmpty(str))
                    {
                        offset_list.Add(Convert.ToInt64(str));
                    }
                    else
                    {
                        break;
                    }
                }

                reader.Close();

                return offset_list.ToArray();
            }
        }

        /// <summary>
        /// FileMode.Append keeps records already on disk. Both streams are flushed after every
        /// record, so the source bytes and their length line reach the files together.
        /// </summary>
        public void write(byte[] bytes)
        {
            if (_binWriter == null)
			{
                _binWriter = new BinaryWriter(new FileStream(sourcePath, FileMode.Append));
            }

            _binWriter.Write(bytes);
            _binWriter.Flush();

            if (_textWriter == null)
			{
                _textWriter = new StreamWriter(offsetPath, true);
            }

            _textWriter.WriteLine(bytes.Length);
            _textWriter.Flush();

            ++_currentWrittenCount;
        }

        public byte[] readNext()
        {
            if (!File.Exists(offsetPath))
            {
                throw new Exception("File not exist at path " + offsetPath);
            }

            if (_textReader == null)
            {
                _textReader = new StreamReader(offsetPath);
            }

            String str = _textReader.ReadLine();

            // A missing or empty line ends the sequence with null. Otherwise the length is passed
            // to readNext(int), which continues from wherever the binary reader stopped.
            return (String.IsNullOrEmpty(str) ? 
                    null : 
                    readNext(Convert.ToInt32(str)));
        }

        /// <summary>
        /// Reads from the current position of a lazily opened reader. Near the end of the file
        /// ReadBytes returns fewer bytes than requested, and an empty array once the end is
        /// reached.
        /// </summary>
        public byte[] readNext(int length)
        {
            if (!File.Exists(sourcePath))
            {
                throw new Exception("File not exist at path " + sourcePath);
            }

            if (_binReader == null)
            {
                _binReader = new BinaryReader(new FileStream(sourcePath, FileMode.Open));
            }

            ++_currentWrittenCount;

            return _binReader.ReadBytes(length);
        }

        /// <summary>
        /// Each stream is closed and nulled, so a later write or readNext reopens its file. Readers
        /// then start again from the beginning, while writers keep appending.
        /// </summary>
        public void close()
        {
            if (_binWriter != null)
            {
                _binWriter.Close();
                _binWriter = null;
            }

            if (_textWriter != null)
            {
                _textWriter.Close();
                _textWriter = null;
            }

            if (_binReader != null)
			{
                _binReader.Close();
                _binReader = null;
            }

            if (_textReader != null)
            {
                _textReader.Close();
                _textReader = null;
            }
        }

        /// <summary>
        /// Implemented explicitly, so it is reached through IDisposable or a using block and simply
        /// delegates to close.
        /// </summary>
        void IDisposable.Dispose()
        {
            close();
        }
    }
}
