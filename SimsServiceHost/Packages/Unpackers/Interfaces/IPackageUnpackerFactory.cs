namespace SimsServiceHost.Packages.Unpackers.Interfaces
{
    /// <summary>
    ///     Factory for creating unpackaging strategies
    /// </summary>
    internal interface IPackageUnpackerFactory
    {
        /// <summary>
        ///     Gets the unpacking stategy for the specified zipfile
        /// </summary>
        /// <param name="zipFilePath">The path to the zip file</param>
        /// <returns>A concrete IPackageUnpacker object describing how to unpack the specified package</returns>
        /// <exception cref="System.ArgumentNullException">path</exception>
        /// <exception cref="System.InvalidOperationException">Thrown if an appropriate unpacking stategy does not exist for the specified package</exception>
        IPackageUnpacker GetUnpackingStategyForType(string zipFilePath);
    }
}
