/*
 * Adds an extension method to Exception whose body is empty, so calling it has no effect.
 */
namespace System;

public static class Ex
{
    public static void FortifyEmpty(this Exception exception) {
    }
}
