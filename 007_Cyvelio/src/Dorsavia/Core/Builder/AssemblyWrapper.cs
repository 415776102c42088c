using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Dorsavia.Core.Builder
{
	/// <summary>
	/// Wraps an instance of <see cref="Assembly"/> to an instance if <see cref="IAssemblyWrapper"/>.
	/// </summary>
	internal class AssemblyWrapper : IAssemblyWrapper
	{
		/// <summary>
		/// May be null. Every property below then returns null instead of throwing.
		/// </summary>
		private Assembly _assembly;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="assembly">Assembly.</param>
		public AssemblyWrapper(Assembly assembly)
		{
			_assembly = assembly;
		}

		/// <inheritdoc />
		public string Name
		{ 
			get => _assembly?.GetName()?.Name; 
		}
		
		/// <inheritdoc />
		public string PackageVersion
		{
			get 
			{
				// AssemblyInformationalVersionAttribute is optional, and when it is absent the
				// whole chain yields null.
				var informationalVersion = _assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
					?.InformationalVersion
					.ToString(CultureInfo.InvariantCulture);
				
				if (string.IsNullOrEmpty(informationalVersion))
				{
					return null;
				}

				// Strips build metadata after '+', as in semantic versioning. For example,
				// "2.3.1+abc123" becomes "2.3.1", and a version without '+' is returned unchanged.
				var plusIndex = informationalVersion.IndexOf('+', StringComparison.InvariantCulture);
				return plusIndex >= 0 ? informationalVersion.Substring(0, plusIndex) : informationalVersion;
			}
		}
		
		/// <inheritdoc />
		public string FileVersion
		{
			get
			{
				if (_assembly is not null && !string.IsNullOrEmpty(_assembly.Location))
				{
					// Location is empty for assemblies loaded from memory or bundled into a single
					// file, so those deployments are skipped above and yield null.
					var fileVersion = FileVersionInfo.GetVersionInfo(_assembly.Location);
					if (fileVersion is not null)
					{
						return fileVersion.FileVersion;
					}
				}
				
				return null;
			}
		}
		
		/// <inheritdoc />
		public string AssemblyVersion 
		{
			// The assembly version can differ from the package and file versions, which is why all
			// three are exposed separately.
			get => _assembly?.GetName()?.Version?.ToString();
		}
	}
}
