/*
 * Fills in placeholder tokens in signature and declaration objects in place, using reflection.
 * Each Resolve overload walks the object's cached public properties. String properties have every
 * <...> token replaced through ResolveToken, which handles <NewId> itself and otherwise asks the
 * configured ITokenResolver sequence in order. Class-typed properties, and the items of collection
 * properties, are walked recursively in the same way, while DateTimeOffset properties named
 * TimeStart or TimeEnd that still hold the 0001-01-01 date are set to the current time.
 */
namespace ChromeleonInstrumentConfigurationMonitor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Thermo.Adapt.Health.Contracts.Signature;

    /// <summary>
    /// Resolver - resolves token placeholders
    /// </summary>
    public class Resolver
    {
        /// <summary>
        /// The resolver sequence is stored by reference and enumerated afresh for every token
        /// resolved, so a lazily built sequence is re-evaluated each time.
        /// </summary>
        public Resolver( IEnumerable<ITokenResolver> tokenResolvers )
        {
            if ( tokenResolvers == null )
                throw new ArgumentNullException( nameof( tokenResolvers ) );

            m_TokenResolvers = tokenResolvers;
        }

        /// <summary>
        /// Swaps in a new resolver sequence; only tokens resolved after this call use it.
        /// </summary>
        public void UpdateTokenResolvers( IEnumerable<ITokenResolver> tokenResolvers )
        {
            if ( tokenResolvers == null )
                throw new ArgumentNullException( nameof( tokenResolvers ) );

            m_TokenResolvers = tokenResolvers;
        }

        public virtual void Resolve( SignaturePacket signaturePacket )
        {
            if ( signaturePacket == null )
                throw new ArgumentNullException( nameof( signaturePacket ) );

            ResolveProperties( GetProperties( signaturePacket.GetType() ), signaturePacket );
        }

        public virtual void Resolve( DeclarationComponentItem declarationItem )
        {
            if ( declarationItem == null )
                throw new ArgumentNullException( nameof( declarationItem ) );

            ResolveProperties( GetProperties( declarationItem.GetType() ), declarationItem );
        }

        public virtual void Resolve( SignatureItemBase signatureItem )
        {
            if ( signatureItem == null )
                throw new ArgumentNullException( nameof( signatureItem ) );

            ResolveProperties( GetProperties( signatureItem.GetType() ), signatureItem );
        }

        /// <summary>
        /// True when the text holds at least one &lt;...&gt; run; a null value makes Regex.Match
        /// throw ArgumentNullException.
        /// </summary>
        public static bool ContainsTemplateToken( string value )
        {
            return s_TokenRegex.Match( value ).Success;
        }

        protected virtual void ResolveProperties( PropertyInfo[] propertyInfos, object instance )
        {
            foreach ( var propInfo in propertyInfos )
            {
                if (propInfo.Name == "TimeStart" || propInfo.Name == "TimeEnd")
                {
                    if (propInfo.PropertyType == typeof(DateTimeOffset))
                    {
                        var value = propInfo.GetValue( instance );
                        if ( value == null )
                            continue;

                        var dateTimeOffSet = (DateTimeOffset)value;
                        // Only the date part is compared with DateTimeOffset.MinValue
                        // (0001-01-01), so any time of day or offset on that date counts as unset
                        // and is replaced; any other date is kept.
                        if ( dateTimeOffSet.Year != DateTimeOffset.MinValue.Year 
                            || dateTimeOffSet.Month != DateTimeOffset.MinValue.Month 
                            || dateTimeOffSet.Day != DateTimeOffset.MinValue.Day )
                            continue;

                        propInfo.SetValue( instance, DateTimeOffset.Now );
                        continue;
                    }
                }

                // If the value is a string we want to resolve the tokens if they exist.
                if ( propInfo.PropertyType == typeof( string ) )
                {
                    // Strings are handled before the class branch so they are never walked as
                    // collections of characters.
                    ResolveValue( propInfo, instance );
                }
                else if ( propInfo.PropertyType.IsClass
                            && propInfo.PropertyType != typeof( object )
                            && propInfo.GetIndexParameters().Length == 0 )
                {
                    // Indexed properties are excluded above because GetValue without index
                    // arguments cannot read them; properties typed object are not walked either.
                    object value = propInfo.GetValue( instance );
                    if ( value != null )
                    {
                        // If the property value is a collection, then iterate through all the items.
                        IEnumerable enumerable = value as IEnumerable;
                        if ( enumerable != null )
                        {
                            // Each item is walked as an object in its own right, so plain strings
                            // held in a collection stay unresolved: their only properties are
                            // Chars, which is indexed, and Length, which is an int.
                            foreach ( var item in enumerable)
                                ResolvePropertyValue( item );
                        }
                        else
                        {
                            // If the property value is not a collection, then resolve it directly.
                            ResolvePropertyValue( value );
                        }
                    }
                }
            }
        }

        protected virtual void ResolvePropertyValue( object propertyValue )
        {
            var propertyInfos = GetProperties( propertyValue.GetType() );
            if ( propertyInfos != null && propertyInfos.Length > 0 )
            {
                ResolveProperties( propertyInfos, propertyValue );
            }
        }

        protected virtual void ResolveValue( PropertyInfo propInfo, object instance )
        {
            var value = propInfo.GetValue( instance );
            if ( value != null )
            {
                string strVal = value.ToString();
                // The property is written back only when at least one token changed, so a property
                // whose tokens all stay unresolved is never set.
                if ( TryResolveValue( strVal, out var resolvedValue ) && strVal != resolvedValue )
                {
                    propInfo.SetValue( instance, resolvedValue, null );
                }
            }
        }

        /// <summary>
        /// Returns true with the text unchanged when it holds no token, true when some token was
        /// replaced, and false when tokens exist but none resolved.
        /// </summary>
        public bool TryResolveValue( string value, out string resolvedValue )
        {
            var match = s_TokenRegex.Match( value );
            if ( match.Success )
            {
                resolvedValue = value;
                while( match.Success )
                {
                    // Matches come from the original text, and Replace swaps every copy of a token
                    // at once. For "<NewId>-<NewId>", the first match puts one GUID in both
                    // places; the second match then finds nothing left to replace.
                    var replaced = ResolveToken( match.Value );   
                    if ( replaced != match.Value )
                        resolvedValue = resolvedValue.Replace( match.Value, replaced );

                    match = match.NextMatch();
                }

                return resolvedValue != value;
            }

            resolvedValue = value;
            return true;
        }

        protected virtual string ResolveToken( string token )
        {
            // <NewId> always yields a fresh GUID as 32 hex digits with no hyphens, ahead of any
            // configured resolver.
            if (token == "<NewId>")
                return Guid.NewGuid().ToString("N");

            // The first resolver whose answer differs from the token wins, and later resolvers are
            // not asked.
            foreach(var resolver in m_TokenResolvers)
            {
                var resolvedToken = resolver.ResolveToken(token);
                if (resolvedToken != token)
                    return resolvedToken;
            }

            return token;
        }

        private static PropertyInfo[] GetProperties( Type type )
        {
            PropertyInfo[] propertyInfos;
            // The cache is static and shared by all instances, so every read and insert happens
            // under this lock.
            lock ( s_PropertyInfoCache )
            {
                if ( !s_PropertyInfoCache.TryGetValue( type.TypeHandle, out propertyInfos ) )
                {
                    // Type.GetProperties() returns public instance and static properties.
                    propertyInfos = type.GetProperties();
                    s_PropertyInfoCache.Add( type.TypeHandle, propertyInfos );
                }
            }
            return propertyInfos;
        }

        /// <summary>
        /// A token is a '&lt;', at least one character other than '&gt;', and the next '&gt;';
        /// "&lt;&gt;" does not match.
        /// </summary>
        private static readonly string s_TokenPattern = @"<[^>]+>";
        private static readonly Regex s_TokenRegex = new Regex( s_TokenPattern );
        private static readonly Dictionary<RuntimeTypeHandle, PropertyInfo[]> s_PropertyInfoCache = new Dictionary<RuntimeTypeHandle, PropertyInfo[]>();
        private IEnumerable<ITokenResolver> m_TokenResolvers;
    }
}
