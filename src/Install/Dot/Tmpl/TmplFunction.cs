/*
 * Signature of a template function: its literal arguments in, replacement text out.
 */
using System;

namespace Dot.Tmpl
{
    public delegate String TmplFunction(Object[] args);
}
