/*
 * Host for the Visual Studio text-templating engine. It resolves includes against the template's
 * folder, hands the engine two fixed assembly references and imports, and runs the template in the
 * current AppDomain. It records what the template and engine report back: the output extension,
 * the encoding and the compile errors. TemplateFileValue must be set before the engine resolves
 * any path. AreaName, ControllerRootName and Namespace are plain state for a host-specific
 * template to read.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.TextTemplating;

namespace T4MVCGen.Core
{
    /// <summary>
    /// Runs a template with the names of the controller that it writes, and references this
    /// library so that the template can read its model.
    /// </summary>
    public class CustomTextTemplatingHost : ITextTemplatingEngineHost, ITextTemplatingSessionHost
    {
        private string _templateFileValue;
        /// <summary>
        /// Remains ".txt" until the template's output directive calls SetFileExtension.
        /// </summary>
        private string _fileExtensionValue = ".txt";
        /// <summary>
        /// Remains UTF-8 until the engine calls SetOutputEncoding.
        /// </summary>
        private Encoding _fileEncoding = Encoding.UTF8;
        /// <summary>
        /// Null until the engine calls LogErrors. Each call replaces the collection rather than
        /// adding to it.
        /// </summary>
        private CompilerErrorCollection _errors;
        private ITextTemplatingSession _session;
        private string _areaName;
        private string _controllerRootName;
        private string _namespace;

        public string TemplateFileValue
        {
            get { return _templateFileValue; }
            set { _templateFileValue = value; }
        }

        /// <summary>
        /// Read-only member of the engine interface; the settable value is TemplateFileValue.
        /// </summary>
        public string TemplateFile
        {
            get { return TemplateFileValue; }
        }

        public string FileExtensionValue
        {
            get { return _fileExtensionValue; }
            set { _fileExtensionValue = value; }
        }

        public string FileExtension
        {
            get { return FileExtensionValue; }
        }

        public Encoding FileEncoding
        {
            get { return _fileEncoding; }
            set { _fileEncoding = value; }
        }

        public CompilerErrorCollection Errors
        {
            get { return _errors; }
            set { _errors = value; }
        }

        public ITextTemplatingSession Session
        {
            get { return _session; }
            set { _session = value; }
        }

        public string AreaName
        {
            get { return _areaName; }
            set { _areaName = value; }
        }

        public string ControllerRootName
        {
            get { return _controllerRootName; }
            set { _controllerRootName = value; }
        }

        public string Namespace
        {
            get { return _namespace; }
            set { _namespace = value; }
        }

        public string ControllerName
        {
            // Example: ControllerRootName "Customer" gives "CustomerController". A null root gives
            // just "Controller", because string concatenation treats null as empty.
            get { return ControllerRootName + "Controller"; }
        }

        public IList<string> StandardAssemblyReferences
        {
            get
            {
                // The engine's own assembly supplies the TextTransformation base class, and this
                // library's assembly lets template code use T4MVCGen.Core types, matching the
                // import below. A new array is built on each call.
                return new[] { typeof(TextTransformation).Assembly.Location, typeof(CustomTextTemplatingHost).Assembly.Location };
            }
        }

        public IList<string> StandardImports
        {
            get { return new[] { "System", "T4MVCGen.Core" }; }
        }

        public ITextTemplatingSession CreateSession()
        {
            return new TextTemplatingSession();
        }

        public object GetHostOption(string optionName)
        {
            // No host options are offered, so every name gives null.
            return null;
        }

        public bool LoadIncludeText(string requestFileName, out string content, out string location)
        {
            // A missing include file gives false and empty content instead of throwing.
            location = ResolvePath(requestFileName);
            bool found = File.Exists(location);
            content = found ? File.ReadAllText(location) : string.Empty;
            return found;
        }

        public void LogErrors(CompilerErrorCollection errors)
        {
            // Kept for the caller to inspect after the run.
            Errors = errors;
        }

        public AppDomain ProvideTemplatingAppDomain(string content)
        {
            // The template is compiled and run in the caller's own domain, not an isolated one.
            return AppDomain.CurrentDomain;
        }

        public string ResolveAssemblyReference(string assemblyReference)
        {
            // References are handed back unchanged, so each must already be a path or name the
            // engine can load.
            return assemblyReference;
        }

        public Type ResolveDirectiveProcessor(string processorName)
        {
            // Any template that uses a custom directive processor fails with this exception.
            throw new NotSupportedException("no directive processor is known by the name " + processorName);
        }

        public string ResolveParameterValue(string directiveId, string processorName, string parameterName)
        {
            // Every directive parameter resolves to an empty string.
            return string.Empty;
        }

        public string ResolvePath(string path)
        {
            // Paths are relative to the template's folder. An absolute path comes back unchanged
            // from Path.Combine. With TemplateFileValue null, GetDirectoryName gives null and
            // Path.Combine throws ArgumentNullException.
            return Path.Combine(Path.GetDirectoryName(TemplateFile), path);
        }

        public void SetFileExtension(string extension)
        {
            FileExtensionValue = extension;
        }

        public void SetOutputEncoding(Encoding encoding, bool fromOutputDirective)
        {
            // The fromOutputDirective flag is ignored, so the last call wins.
            FileEncoding = encoding;
        }
    }
}
