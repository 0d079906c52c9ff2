[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Zaldalor.Tests")]
