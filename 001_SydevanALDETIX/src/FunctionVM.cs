/*
 * Binds one function source file to an editor. FilePath selects the file, and changing it raises
 * change notifications for every property derived from it. Text reads and writes the file on disk
 * at each access, rather than caching it. Compiler errors come from a dictionary, supplied at
 * construction, that is keyed by the file's full path. FunctionEditorTextDirty is a flag for the
 * view that loading or saving Text clears.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.CodeDom.Compiler;
using System;

namespace Sydevan.ALDETIX
{
    public class FunctionVM : INotifyPropertyChanged
    {
        private FileInfo filePath;
        private IDictionary<string, ICollection<CompilerError>> functionCompilerErrors;
        /// <summary>
        /// Cleared whenever Text is read or saved. Nothing in this class sets it to true.
        /// </summary>
        bool functionEditorTextDirty;
        public FileInfo FilePath
        {
            get
            {
                return filePath;
            }
            set
            {
                filePath = value;
                RaisePropertyChanged("FilePath");
                RaisePropertyChanged("Text");
                RaisePropertyChanged("CompilerErrors");
                RaisePropertyChanged("HasCompilerErrors");
                RaisePropertyChanged("CanDelete");
            }
        }

        public string Text
        {
            get
            {
                // Each read reloads the whole file and clears the dirty flag, so a binding refresh
                // also resets it.
                FunctionEditorTextDirty = false;
                return (FilePath != null) ? File.ReadAllText(FilePath.FullName) : null;
            }

            set
            {
                // With no file selected, or a null value, nothing is written and no change is
                // raised.
                if ((FilePath != null) && (value != null))
                {
                    FunctionEditorTextDirty = false;
                    // Encoding.UTF8 writes a byte-order mark at the start of the file.
                    File.WriteAllText(FilePath.FullName, value, System.Text.Encoding.UTF8);
                    // Raising Text makes bindings read the file again from disk.
                    RaisePropertyChanged("Text");
                }
            }
        }

        public ICollection<CompilerError> CompilerErrors
        {
            get
            {
                // Null when no file is selected or when the dictionary has no entry for the file's
                // full path.
                return (FilePath == null) ? null : FunctionCompilerErrors.Keys.Contains(FilePath.FullName) ? FunctionCompilerErrors[FilePath.FullName] : null;
            }
        }

        public bool HasCompilerErrors
        {
            get
            {
                return CompilerErrors != null && CompilerErrors.Count > 0;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IDictionary<string, ICollection<CompilerError>> FunctionCompilerErrors
        {
            get
            {
                return functionCompilerErrors;
            }
        }

        public FunctionVM(IDictionary<string, ICollection<CompilerError>> functionCompilerErrors)
        {
            this.functionCompilerErrors = functionCompilerErrors;
        }

        void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool FunctionEditorTextDirty
        {
            get
            {
                return functionEditorTextDirty;
            }
            set
            {
                functionEditorTextDirty = value;
                RaisePropertyChanged("FunctionEditorTextDirty");
            }
        }

        public bool CanDelete
        {
            get
            {
                // Compares only the file name and is case-sensitive, so a file named
                // DynamicBase.cs in any folder cannot be deleted.
                return FilePath != null && FilePath.Name != "DynamicBase.cs";
            }
        }
    }
}
