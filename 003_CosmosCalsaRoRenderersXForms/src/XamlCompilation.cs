using Xamarin.Forms.Xaml;

// Every XAML file of the app is compiled, so its errors show at build time.
[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
