namespace Lanverex.Application.Payroll;

/// <summary>
/// A payslip rendered to PDF.
/// </summary>
public interface IPayslipRenderer
{
    /// <summary>
    /// Returns the PDF file's bytes for one payslip.
    /// </summary>
    byte[] Render( PayslipData payslip );
}
