/*
 * A base ShaderEffect whose MakePackUri builds a pack URI for a compiled pixel shader stored under
 * PhotoEffect/Effects in this assembly's resources.
 */
using System;
using System.Windows.Media.Effects;
using System.Windows;

namespace RestorePhotoLibrary.PhotoEffect
{
    public class BasePhotoEffect : ShaderEffect
    {
        public static Uri MakePackUri(string pixelShaderName)
        {
            return new Uri("pack://application:,,,/" +
                             AssemblyShortName +
                             ";component/PhotoEffect/Effects/" +
                             pixelShaderName);
        }
        /// <summary>
        /// Returns the short name of the assembly for pack URI's
        /// </summary>
        private static string AssemblyShortName
        {
            get
            {
                if (_assemblyShortName == null)
                {
                    // Assembly.ToString returns the full display name, such as "Name, Version=...,
                    // Culture=..., PublicKeyToken=...". The text before the first comma is the
                    // simple name, which is cached in the static field on first use.
                    string fullName = typeof(BasePhotoEffect).Assembly.ToString();
                    _assemblyShortName = fullName.Split(',')[0];
                }
                return _assemblyShortName;
            }
        }
        private static string _assemblyShortName;
    }
}
