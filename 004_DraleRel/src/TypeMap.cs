/*
 * Exposes the list of index names that a mapped type defines.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using System.Runtime.CompilerServices;

namespace DraleRel
{
  interface TypeMap
  {
    List<String> Indexes { get; }
  }
}
