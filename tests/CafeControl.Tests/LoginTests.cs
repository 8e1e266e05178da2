/*
 * Opens LoginForm on the shared UI thread for three sign-in attempts against two in-memory
 * employees. Each attempt checks which employee is returned, whether the error label shows, and
 * the layout direction for the language.
 */
using CafeControl.Admin;
using Xunit;

namespace CafeControl.Tests;

public class LoginTests
{
    [Fact]
    public void OnlyAnActiveEmployeeWithTheRightPasswordSignsIn()
    {
        var employees = new List<EmployeeRecord>
        {
            new() { UserName = "admin", Password = EmployeeRecord.HashPassword("admin123") },
            new() { UserName = "former", Password = EmployeeRecord.HashPassword("pw"), Active = false }
        };

        Ui.Run(() =>
        {
            EmployeeRecord? SignIn(string language, string user, string password)
            {
                using var form = new LoginForm(employees, new UiText(language), "Cafe");
                form.Show();
                var boxes = Ui.Find<TextBox>(form);
                // The first text box found in the control tree is the user name and the second is
                // the password.
                boxes[0].Text = user;
                boxes[1].Text = password;
                Ui.Find<Button>(form).Single().PerformClick();
                var shownError = Ui.Find<Label>(form).Any(l => l.Text == new UiText(language).InvalidLogin);
                // The error label appears exactly when no employee is returned.
                Assert.Equal(form.Employee is null, shownError);
                Assert.Equal(language == "ar" ? RightToLeft.Yes : RightToLeft.No, form.RightToLeft);
                return form.Employee;
            }

            // "ADMIN" still matches "admin", and the same record instance is returned.
            Assert.Same(employees[0], SignIn("ar", "ADMIN", "admin123"));
            Assert.Null(SignIn("en", "admin", "wrong"));
            // The right password is still rejected because the employee is inactive.
            Assert.Null(SignIn("en", "former", "pw"));
        });
    }
}
