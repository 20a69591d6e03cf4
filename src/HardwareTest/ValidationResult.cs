/*
 * Holds a hardware test validation outcome: whether it passed and the time recorded for passing,
 * both fixed at construction, plus settable detail text.
 */
using System;

namespace Tobii.EyeX.Configuration.HardwareTest
{
    public class ValidationResult
    {
        public ValidationResult(bool passed, TimeSpan passedValidationTime)
        {
            PassedValidationTime = passedValidationTime;
            Passed = passed;
        }

        public TimeSpan PassedValidationTime { get; }

        public bool Passed { get; }
        public string DetailedInfo { get; set; }
    }
}
