/*
 * Exercises LinFit.linfit, always with third argument 1, on bad input, on degenerate input and on
 * points lying exactly on a line. Bad-input checks expect a specific exception and record a fail
 * if none is thrown. Degenerate checks pass as long as no exception escapes, since any exception
 * leaves the constructor. Fitted results are compared with NumericalTest.approximate against
 * arrays ordered slope first, then intercept.
 */
namespace Linfit.Test
{
   public class Linfit_Test
   {
      const int verbose = 1;
      double[] x;
      double[] y;
      double[] p;
      LinFit lf;
      /// <summary>
      /// The global:: prefix is needed because, inside namespace Linfit.Test, the bare name Test
      /// resolves to that namespace and not to the top-level Test namespace that holds UnitTest.
      /// </summary>
      global::Test.UnitTest test;

      public Linfit_Test()
      {
         lf = new LinFit();
         test = new global::Test.UnitTest();
         Test_ZeroArg();
         Test_InsufficientArg();
         Test_BadDimensions();
         Test_Indeterminate_Easy();
         Test_Indeterminate_Variant();
         Test_Easy();
         test.PrintFails("Linfit_Test()");
      }
   
      void Test_ZeroArg()
      {
         bool failure = false; 

         // Zero points must raise InsufficientDataException.
         this.x = new double[0];
         this.y = new double[0];
         
         try 
         {
            this.p = this.lf.linfit(x, y, 1);
         }
         catch (InsufficientDataException) 
         {
            failure = true;
         }

         if (!failure)
         {
            this.test.AddFail();
         }
      }

      void Test_InsufficientArg()
      {
         bool failure = false;
         // A single point must also raise InsufficientDataException, so a fit with argument 1
         // needs at least two points.
         this.x = new double[1];
         this.x[0] = 1.0;
         this.y = new double[1];
         this.y[0] = 1.0;

         try 
         {
            this.p = lf.linfit(x, y, 1);
         }
         catch (InsufficientDataException) 
         {
            failure = true;
         }

         if (!failure)
         {
            this.test.AddFail();
         }
      }
      
      void Test_BadDimensions()
      {
         bool failure = false;
         // Arrays of lengths 1 and 2 must raise DimensionalityException.
         this.x = new double[1];
         this.x[0] = 1;
         this.y = new double[2];
         this.y[0] = 1;
         this.y[1] = 2;

         try 
         {
            this.p = lf.linfit(x, y, 1);
         }
         catch (DimensionalityException) 
         {
            failure = true;
         }

         if (!failure)
         {
            this.test.AddFail();
         }
      }

      void Test_Indeterminate_Easy()
      {
         // Both x values are 2, so no unique line through the points exists; only the absence of
         // an exception is checked.
         this.x = new double[2];
         this.x[0] = 2;                                                
         this.x[1] = 2;
         this.y = new double[2];
         this.y[0] = 1;
         this.y[1] = 2; 

         this.p = this.lf.linfit(x, y, 1);
      }

      void Test_Indeterminate_Variant()
      {
         // Tries two all-zero points first, then two identical points (1, 1); neither case has a
         // unique fit.
         this.x = new double[2];
         this.y = new double[2];
         this.p = this.lf.linfit(x, y, 1);

         this.x = new double[2];
         this.x[0] = 1;
         this.x[1] = 1;
         this.y = new double[2];
         this.y[0] = 1;
         this.y[1] = 1;                     
         this.p = this.lf.linfit(x, y, 1);    
      }

      /// <summary>
      /// The constructor ignores the returned flag; failures reach the report through
      /// shouldSucceed.
      /// </summary>
      bool Test_Easy()
      {
        bool success = true;

         this.x = new double[]{1, 2, 3};
         this.y = new double[]{1, 2, 3};
         double[] p_answer = new double[]{1, 0};

         if (!this.shouldSucceed(x, y, p_answer))
         {
            success = false;
         }

         this.x = new double[]{1, 2, 3};
         this.y = new double[]{-1, -2, -3};
         p_answer = new double[]{-1, 0};

         if (!this.shouldSucceed(x, y, p_answer))
         {
            success = false;
         }
         
         this.x = new double[]{1, 2, 3};
         this.y = new double[]{3, 2, 1};
         // y = -x + 4, so the expected slope is -1 and the intercept 4.
         p_answer = new double[]{-1, 4};

         if (!this.shouldSucceed(x, y, p_answer))
         {
            success = false;
         }
         
         this.x = new double[]{2, 3, 4};
         this.y = new double[]{1, 1, 1};
         p_answer = new double[]{0, 1};

         if (!this.shouldSucceed(x, y, p_answer))
         {
            success = false;
         }
         
         this.x = new double[]{1, 2, 3};
         this.y = new double[]{2, 3, 4};
         p_answer = new double[]{1, 1};

         if (!this.shouldSucceed(x, y, p_answer))
         {
            success = false;
         }
         
         this.x = new double[]{2, 3, 4};
         this.y = new double[]{1, 2, 3};
         p_answer = new double[]{1, -1};

         if (!this.shouldSucceed(x, y, p_answer))
         {
            success = false;
         }
         
         this.x = new double[]{0, 1, 2, 3, 4};
         this.y = new double[]{10, 30, 50, 70, 90};
         // y = 20x + 10, e.g. x = 3 gives 70, so the expected answer is slope 20, intercept 10.
         p_answer = new double[]{20, 10};

         if (!this.shouldSucceed(x, y, p_answer))
         {
            success = false;
         }

         return success;
      }

      /// <summary>
      /// Records a fail itself when the fit is not approximately equal, so callers need not.
      /// </summary>
      bool shouldSucceed(double[] x, double[] y, double[] p_answer)
      {                                                                          
         double[] p = lf.linfit(x, y, 1);
         if (global::Test.NumericalTest.approximate(p, p_answer))
         {
            return true;
         }
         else
         {
            this.test.AddFail();
            return false;
         }
      }
   }
}
